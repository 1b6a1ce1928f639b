/*
 * Wraps a REST backend behind typed async calls. Each public method picks a route, sends it
 * through the private GET or POST helper, and deserializes the JSON body with one shared options
 * instance into model or DTO types. Before every request the helpers and the save path read the
 * access token from the local SQLite store and append it as a query parameter; on a 403 they ask
 * the auth service to refresh, reread the token and retry once. Most public methods return an
 * empty list, null or false at once when no token is stored. SaveWorkingTimeAsync also writes the
 * server's answer back onto the WorkTime it is given: sync flags, server id and error text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TimeTracking.Helpers;
using TimeTracking.Model;
using TimeTracking.Model.DTO;
using TimeTracking.Providers;
using TimeTracking.Services;

namespace TimeTracking.API
{
    public class RennetiaApiWrapper
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IAuthService _authService;
        /// <summary>
        /// Holds the access token. It is reread before each request and again after a refresh, so a
        /// token renewed through _authService is used for the retry.
        /// </summary>
        private readonly LocalStoreSQLiteProvider _localStorageProvider;
        private readonly ILogger<RennetiaApiWrapper> _logger;
        private readonly AppStateEventHelper _appStateEventHelper;
        private const string drawRoute = "api/draws";
        private const string notificationRoute = "api/notifications/";
        private const string profileRoute = "api/users/profile";
        private const string workTimeRoute = "api/working_time";
        private const string workTimeReportRoute = "api/working_time/simple-stats";
        /// <summary>
        /// Lets JSON names match properties regardless of letter case. On serialization, properties
        /// whose value is null are left out, which the save retry relies on when it clears the id.
        /// </summary>
        private readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };


        public RennetiaApiWrapper(IHttpClientFactory httpClientFactory, IAuthService authService,
            LocalStoreSQLiteProvider localStorageProvider, ILogger<RennetiaApiWrapper> logger,
            AppStateEventHelper appStateEventHelper)
        {
            _logger = logger;
            _httpClientFactory = httpClientFactory;
            _authService = authService;
            _localStorageProvider = localStorageProvider;
            _appStateEventHelper = appStateEventHelper;
        }
        /// <summary>
        /// Never throws. It returns an empty UserProfile when the helper gives null or blank (a
        /// non-success status) or when deserialization fails or yields null. Errors are logged
        /// together with the raw body.
        /// </summary>
        public async Task<UserProfile> GetUserProfileAsync()
        {
            UserProfile profileObj = new UserProfile();
            var stringResult = string.Empty;

            try
            {
                stringResult = await ApiGetCallAsync(profileRoute).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(stringResult))
                {
                    _logger.LogInformation("GetUserProfileAsync raw JSON: " + stringResult);
                    var profile = JsonSerializer.Deserialize<UserProfile>(stringResult, options);
                    profileObj = profile ?? new UserProfile();
                }
                else
                {
                    _logger.LogWarning("GetUserProfileAsync returned empty response body.");
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error on GetUserProfileAsync, RawStringResult: " + stringResult);
            }

            return profileObj;
        }
        /// <summary>
        /// Returns an empty list when no token is stored or the body is blank. Failures are logged
        /// and rethrown to the caller. Each DTO is mapped through AsWorkingTask and the result is
        /// ordered by ascending PriorityArrangement.
        /// </summary>
        public async Task<List<WorkingTask>> GetWorkingTasksAsync()
        {
            List<WorkingTaskDTO> workingTasks = new List<WorkingTaskDTO>();

            if (string.IsNullOrEmpty(_localStorageProvider.AccessToken))
                return new List<WorkingTask>();

            var stringResult = string.Empty;
            try
            {
                stringResult = await ApiGetCallAsync(drawRoute).ConfigureAwait(false);
                _logger.LogDebug("GetWorkingTasksAsync result:" + stringResult);
                if (!string.IsNullOrWhiteSpace(stringResult))
                {
                    workingTasks =
                    JsonSerializer.Deserialize<List<WorkingTaskDTO>>(stringResult, options);
                }
                else
                {
                    // The list is still empty here, so the mapping only produces an empty list of
                    // the right type.
                    return workingTasks.AsQueryable()
                    .Select(AsWorkingTask)
                    .OrderBy(t => t.PriorityArrangement)
                    .ToList();
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error on GetWorkingTasksAsync, RawStringResult: " + stringResult);
                throw;
            }

            return workingTasks.AsQueryable()
                    .Select(AsWorkingTask)
                    .OrderBy(t => t.PriorityArrangement)
                    .ToList();
        }

        /// <summary>
        /// Fetches notifications with a POST that has no body. It returns null when no token is
        /// stored or when the helper returns an empty string because the status was not a success.
        /// Exceptions are logged and rethrown.
        /// </summary>
        public async Task<NotificationRoot> GetNotificationsAsync()
        {
            if (string.IsNullOrEmpty(_localStorageProvider.AccessToken))
                return null;
            var stringResult = string.Empty;
            try
            {
                stringResult = await ApiPostCallAsync("api/notifications/fetch").ConfigureAwait(false);


                if (!string.IsNullOrWhiteSpace(stringResult))
                {
                    return
                    JsonSerializer.Deserialize<NotificationRoot>(stringResult,options);
                }

            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error on GetNotificationsAsync, RawStringResult: " + stringResult);
                throw;
            }
            return null;
        }

        /// <summary>
        /// Uses the same fetch endpoint as GetNotificationsAsync. It returns null when no token is
        /// stored, but returns a new empty NotificationRoot when the response body is blank.
        /// </summary>
        public async Task<NotificationRoot> GetNewNotificationsCountAsync()
        {
            NotificationRoot root = new NotificationRoot();
            if (string.IsNullOrEmpty(_localStorageProvider.AccessToken))
                return null;
            var stringResult = string.Empty;
            try
            {
                stringResult = await ApiPostCallAsync("api/notifications/fetch").ConfigureAwait(false);
                _logger.LogDebug(stringResult);

                if (!string.IsNullOrWhiteSpace(stringResult))
                {
                     root =
                    JsonSerializer.Deserialize<NotificationRoot>(stringResult, options);
                    _logger.LogDebug("GetNewNotificationsCountAsync result:" + stringResult);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error on GetNewNotificationsCountAsync, RawStringResult: " + stringResult);
                throw;
            }
            return root;
        }

        /// <summary>
        /// Returns true whenever a success response carries any non-blank body; the body's content
        /// is not checked. A non-success status gives an empty string and therefore false.
        /// Exceptions are rethrown.
        /// </summary>
        public async Task<bool> SetNotificationCheckAsync(int id)
        {
            try
            {
                var stringResult = await ApiPostCallAsync(notificationRoute + $"check/{id}").ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(stringResult))
                {
                    _logger.LogInformation($"SetNotificationCheckAsync fir id {id}  result:{stringResult}");
                    return true;

                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error on SetNotificationCheckAsync, id: {id}");
                throw;
            }
            return false;
        }

        /// <summary>
        /// Mirrors SetNotificationCheckAsync with the uncheck route, so the same true, false and
        /// rethrow rules apply.
        /// </summary>
        public async Task<bool> SetNotificationUnCheckAsync(int id)
        {
            try
            {
                var stringResult = await ApiPostCallAsync(notificationRoute + $"uncheck/{id}").ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(stringResult))
                {
                    _logger.LogInformation($"SetNotificationUnCheckAsync for id {id}  result:{stringResult}");
                    return true;

                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error on SetNotificationUnCheckAsync, id: {id}");
                throw;
            }
            return false;
        }
        
        /// <summary>
        /// All-or-nothing: null is returned when no token is stored, the body is blank, the array
        /// is missing or empty, any element fails to parse as an int, or an exception occurs (it is
        /// logged, not rethrown). For example, "3600","120" gives 3600 and 120, while "3600","x"
        /// gives null.
        /// </summary>
        public async Task<List<int>> GetWorkTimeReportAsync()
        {
            if (string.IsNullOrEmpty(_localStorageProvider.AccessToken))
                return null;
            
            var stringResult = string.Empty;
            try
            {
                stringResult = await ApiGetCallAsync(workTimeReportRoute).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(stringResult))
                {
                    var root = JsonSerializer.Deserialize<WorkTimeReportRouteRootDTO>(stringResult, options);
                    
                    if (root?.workingTimeArray is null || root.workingTimeArray.Length == 0)
                        return null;
                    
                    var items = new List<int>();
                    foreach (var item in root.workingTimeArray)
                    {
                        if (!int.TryParse(item, out var workingTime))
                            return null;
                        
                        items.Add(workingTime);
                    }
                    
                    return items;
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error on GetWorkTimeReportAsync, RawStringResult: " + stringResult);
            }

            return null;
        }
        /// <summary>
        /// Never throws and falls back to an empty list. Without dateFrom, the start is one day
        /// before the current local time, formatted as year-month-day.
        /// </summary>
        public async Task<List<WorkingTimeDTO>> GetWorkingTimesAsync(DateTime? dateFrom = null)
        {
            if (string.IsNullOrEmpty(_localStorageProvider.AccessToken))
                return new List<WorkingTimeDTO>();

            var stringResult = string.Empty;
            try
            {
                var from = (dateFrom ?? DateTime.Now.AddDays(-1)).ToString("yyyy-MM-dd");
                // The extra query starts with "&" because the helper already places
                // "?access_token=" after the route. The URL becomes
                // route?access_token=T&dateFrom=D&own=1.
                stringResult = await ApiGetCallAsync("api/working_time/fetch", "&dateFrom=" + from + "&own=1").ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(stringResult))
                {
                    _logger.LogDebug("GetWorkingTimesAsync raw JSON: " + stringResult);
                    var root = JsonSerializer.Deserialize<List<WorkingTimeDTO>>(stringResult, options);
                    return root ?? new List<WorkingTimeDTO>();
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error on GetWorkingTimesAsync, RawStringResult: " + stringResult);
            }

            return new List<WorkingTimeDTO>();
        }
        /// <summary>
        /// Returns true when the server accepted the record or answered 422 or 500, having written
        /// that outcome onto workTime. It returns false when no token is stored, on any other
        /// status, or on an exception. The caller sees the changes only through the mutated
        /// workTime.
        /// </summary>
        public async Task<bool> SaveWorkingTimeAsync(WorkTime workTime)
        {
            if (string.IsNullOrEmpty(_localStorageProvider.AccessToken))
                return false;

            // A record already marked as blocked on the server is not sent. Its flags are set as
            // stopped and synced, with the error flag kept, and the call reports true. Records
            // that received a 422 below take this branch on their next save.
            if (workTime.FinishStatus == (int)FinishStatus.FinishedOrBlockedOnServerBackend)
            {
                workTime.IsStopped = true;
                workTime.IsStoppedAndSync = true;
                workTime.IsStartedAndSync = true;
                workTime.HasErrorDuringSync = true;
                workTime.LastSyncDateTime = DateTime.UtcNow;
                return true;
            }

            var httpClient = _httpClientFactory.CreateClient("rennetiaApi");

            var dto = new WorkTimeDTO(workTime);
            // Captured by the local function and reassigned after a refresh, so the extra-fields
            // retry also uses the renewed token.
            var accessToken = string.Empty;


            // Serializes the payload once and posts it. On a 403 it refreshes the token and posts
            // the same JSON once more in a newly built content object. Only 403 triggers a
            // refresh.
            async Task<HttpResponseMessage> SendSaveRequestAsync(WorkTimeDTO payload)
            {
                var payloadJson = JsonSerializer.Serialize(payload, options);
                using (var content = new StringContent(
                    payloadJson, Encoding.Default, "application/json"))
                {
                    _logger.LogDebug("Save wotking time to API " + payloadJson);

                    var responseMessage =
                        await httpClient.PostAsync(workTimeRoute + "/save?access_token=" + accessToken, content)
                            .ConfigureAwait(false);

                    if (responseMessage.StatusCode == HttpStatusCode.Forbidden)
                    {
                        await _authService.RefreshToken().ConfigureAwait(false);
                        accessToken = _localStorageProvider.AccessToken;
                        using (var retryContent = new StringContent(
                            payloadJson, Encoding.Default, "application/json"))
                        {
                            responseMessage =
                                await httpClient.PostAsync(workTimeRoute + "/save?access_token=" + accessToken,
                                        retryContent)
                                    .ConfigureAwait(false);
                        }
                    }

                    return responseMessage;
                }
            }

            try
            {
                accessToken = _localStorageProvider.AccessToken;

                var response = await SendSaveRequestAsync(dto).ConfigureAwait(false);

                _logger.LogDebug(response.ToString());

                // GetLeftPart(UriPartial.Path) drops the query string, so the access token in the
                // URL is not written to this log line.
                _logger.LogDebug(response.RequestMessage.Method + " " + response.RequestMessage.RequestUri?.GetLeftPart(UriPartial.Path));

                var ret = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                _logger.LogDebug(ret);

                // When the server reports this validation message, the id is cleared and the save
                // is repeated. Because null properties are skipped when writing, the id is left
                // out of the new JSON. The retry also goes through the 403 refresh path.
                if (!string.IsNullOrWhiteSpace(ret) &&
                    ret.IndexOf("This form should not contain extra fields.", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _logger.LogDebug(
                        "SaveWorkingTimeAsync received extra fields validation error. Retrying with DTO id set to null.");

                    dto.working_time.id = null;
                    response = await SendSaveRequestAsync(dto).ConfigureAwait(false);

                    ret = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    _logger.LogDebug(
                        $"SaveWorkingTimeAsync retry response. StatusCode: {(int)response.StatusCode} {response.StatusCode}, Body: {ret}");
                }

                if (response.StatusCode == HttpStatusCode.InternalServerError)
                {
                    _logger.LogError("SaveWorkingTimeAsync 500 response content: " + ret);
                }

                // Three outcomes count as handled: a success status whose body contains "ok"
                // anywhere (ordinal, case-sensitive), 422, and 500. For example, a 200 whose body
                // lacks "ok" falls to the else branch and returns false.
                if ((response.IsSuccessStatusCode && ret.Contains("ok")
                    || response.StatusCode == HttpStatusCode.UnprocessableEntity
                    || response.StatusCode == HttpStatusCode.InternalServerError))
                {
                    SaveStatusDTO saveObj = null;
                    // For 422 or 500 a body that is not JSON is ignored and saveObj stays null. On
                    // a success status a JsonException reaches the outer catch and the method
                    // returns false.
                    try { saveObj = JsonSerializer.Deserialize<SaveStatusDTO>(ret, options); }
                    catch (JsonException) when (!response.IsSuccessStatusCode) { } // an error page instead of JSON
                    // ServerId is only overwritten by a positive id, so a zero or missing id keeps
                    // the previous value.
                    if (saveObj != null && saveObj.id > 0)
                    {
                        workTime.ServerId = saveObj.id;
                    }
                    // A 422 marks the record as blocked on the server, so the next call returns
                    // early without a request. A body mentioning "finish" also marks it stopped.
                    if (response.StatusCode == System.Net.HttpStatusCode.UnprocessableEntity)
                    {
                        workTime.HasErrorDuringSync = true;
                        workTime.ErrorMsgOnSync = ret;
                        workTime.FinishStatus = (int)FinishStatus.FinishedOrBlockedOnServerBackend;
                        if (ret.Contains("finish"))
                            workTime.IsStopped = true;
                    }
                    else if (response.StatusCode == System.Net.HttpStatusCode.InternalServerError)
                    {
                        workTime.HasErrorDuringSync = true;
                        workTime.ErrorMsgOnSync = ret;
                    }
                    return true;
                }
                else
                {
                    _logger.LogError("ERROR on server durring working time save : " + ret);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error on SaveWorkingTimeAsync, workTime: revId{workTime.RevId}, startTime:{workTime.StartDate}");
            }

            return false;
        }

        /// <summary>
        /// Posts with no content to route?access_token=T, refreshing and retrying once on a 403. A
        /// non-success status yields an empty string. Any exception is logged and replaced by a
        /// generic Exception; the original is not attached as its inner exception.
        /// </summary>
        private async Task<string> ApiPostCallAsync(string route)
        {
            var stringResult = string.Empty;
            var httpClient = _httpClientFactory.CreateClient("rennetiaApi");
            var accessToken = string.Empty;
            try
            {
                accessToken = _localStorageProvider.AccessToken;

                var response = await httpClient.PostAsync(route + "?access_token=" + accessToken, null)
                    .ConfigureAwait(false);
                if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    await _authService.RefreshToken().ConfigureAwait(false);
                    accessToken = _localStorageProvider.AccessToken;
                    response = await httpClient.PostAsync(route + "?access_token=" + accessToken, null)
                        .ConfigureAwait(false);
                }

                if (response.IsSuccessStatusCode)
                {
                    stringResult = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e,
                    "Error on ApiPostCallAsync with route " + route);
                throw new Exception("Error on communication with server");
            }

            return stringResult;
        }
        /// <summary>
        /// Same as the two-argument overload with no extra query parameters.
        /// </summary>
        private async Task<string> ApiGetCallAsync(string route) => await ApiGetCallAsync(route, string.Empty).ConfigureAwait(false);
        /// <summary>
        /// Unlike the POST helper, this returns null rather than an empty string on a non-success
        /// status; callers handle both with IsNullOrWhiteSpace. additionalQuery is appended
        /// verbatim, so it must begin with "&amp;".
        /// </summary>
        private async Task<string> ApiGetCallAsync(string route, string additionalQuery)
        {
            string result = null;

            var httpClient = _httpClientFactory.CreateClient("rennetiaApi");
            var accessToken = string.Empty;
            try
            {
                accessToken = _localStorageProvider.AccessToken;
                _logger.LogInformation(httpClient.DefaultRequestHeaders.ToString() ?? "");
                var response = await httpClient.GetAsync(route + "?access_token=" + accessToken + additionalQuery).ConfigureAwait(false);
                if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    await _authService.RefreshToken().ConfigureAwait(false);
                    accessToken = _localStorageProvider.AccessToken;
                    response = await httpClient.GetAsync(route + "?access_token=" + accessToken + additionalQuery)
                        .ConfigureAwait(false);
                }

                if (response.IsSuccessStatusCode)
                {
                    result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error on ApiGetCallAsync with route " + route);
                throw new Exception("Error on communication with server");
            }

            return result;
        }

        /// <summary>
        /// An expression tree, applied through AsQueryable to an in-memory list, so it runs as
        /// ordinary code for each DTO. workingTime is in seconds: 5400 becomes 5400 ×
        /// TicksPerSecond ticks, or 1h30m. finished == 0 marks the task as running and keeps its
        /// start time, and any other value clears it. A null delegation counts as 0 (not a
        /// delegation), a null unread as false, and a null PriorityArrangement as 99, which sorts
        /// after every lower priority.
        /// </summary>
        private static readonly Expression<Func<WorkingTaskDTO, WorkingTask>> AsWorkingTask = obj => new WorkingTask(){
            TaskId = obj.id,
            ProjectCode = obj.projectName,
            RevisionId = obj.revId,
            RevisionNumber = obj.revNumber,
            TaskName = obj.drawName,
            TaskNumber = obj.drawNumber,
            TotalTimeAmount = new TimeSpan(obj.workingTime * TimeSpan.TicksPerSecond),
            IsRunning = obj.finished==0,
            startDate = obj.finished==0?obj.startDateTime:null,
            ParentDrawName= obj.parentDrawName,
            ParentDrawNumber = obj.parentDrawNumber,
            ParentProjectName = obj.parentProjectName,
            TaskType = obj.taskType,
            ParentRevNumber = obj.parentRevNumber,
            IsDelegation = obj.delegation.GetValueOrDefault()==1,
            Category = obj.category,
            PriorityArrangement = obj.PriorityArrangement ?? 99,
            PriorityName = obj.PriorityName,
            PriorityColor = obj.PriorityColor,
            HasUnreadItems = obj.unread??false
        };
    
    }
}
