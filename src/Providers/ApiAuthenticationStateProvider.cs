/*
 * Supplies the Blazor authentication state from a login result kept in the local store. Each state
 * query loads the stored result, tries a refresh_token grant when the access token has expired,
 * and turns a still-valid token into a principal whose name claim is the user's email.
 * GetTokenContent builds the token request form, and CallOauth posts it and works out the absolute
 * expiry. A successful refresh is saved back and raised as a state change. MarkUserAsAuthenticated
 * and MarkUserAsLoggedOut let callers push a new state to both the app-state helper and the Blazor
 * framework.
 */
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using TimeTracking.Helpers;
using TimeTracking.Model;
//https://semaphoreci.com/blog/implementing-authentication-blazor-server-app



namespace TimeTracking.Providers
{
    public class ApiAuthenticationStateProvider : AuthenticationStateProvider
    {
        private readonly LocalStoreSQLiteProvider _localStoreProvider;
        private readonly AppStateEventHelper _appStateService;
        private readonly ILogger<ApiAuthenticationStateProvider> _logger;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IConfiguration _config;

        

        public ApiAuthenticationStateProvider(
            LocalStoreSQLiteProvider localStoreProvider,
            AppStateEventHelper appStateService,
            ILogger<ApiAuthenticationStateProvider> logger,
            IConfiguration config,
            IHttpClientFactory httpClientFactory)
        {
            _localStoreProvider = localStoreProvider;
            _appStateService = appStateService;
            _logger = logger;
            _config = config;
            _httpClientFactory = httpClientFactory;
        }


        public override async Task<AuthenticationState> GetAuthenticationStateAsync()
        {
            LoginResult res = null;

            try
            {
                // If loading throws, res stays null and the method falls through to the anonymous
                // state instead of failing the query.
                await _localStoreProvider.LoadData().ConfigureAwait(false);
                res = _localStoreProvider.LoginResult;
            }
            catch (Exception e)
            {
                //Database is in use at the moment (timer windows still open?) try load data later, when it is free
                _logger.LogError(e, $"Error on GetAuthenticationStateAsync, loginResult: {res}, msg: {e.Message}");
            }

            // A refresh is tried only when a refresh token exists and the expiry has already
            // passed; e.g. ExpireOn 10:00 and now 10:05 triggers it, while ExpireOn 10:30 does
            // not.
            if (res != null && !string.IsNullOrWhiteSpace(res.refresh_token) && res.ExpireOn < DateTime.Now)
            {
                Console.WriteLine($"res.ExpireOn : {res.ExpireOn}");
                Console.WriteLine("Try to refresh");
                RefreshToken().GetAwaiter().GetResult();
                // Re-read from the store because RefreshToken saves a successful result there
                // through SetLoginResult. After a failed refresh, the result read here is the one
                // loaded above, so its past expiry sends it to the anonymous branch below.
                res = _localStoreProvider.LoginResult;
                Console.WriteLine($"res.ExpireOn : {res.ExpireOn}");
                Console.WriteLine("res.access_token : " + (string.IsNullOrEmpty(res.access_token) ? "<empty>" : "***"));
            }


            if (res == null
                 || string.IsNullOrWhiteSpace(res.access_token)
                 || res.ExpireOn < DateTime.Now)
            {
                if (res != null)
                {
                    Console.WriteLine($"res.ExpireOn : {res.ExpireOn}");
                }

                Console.WriteLine("res.access_token : IS NULL ");
                // A ClaimsIdentity built without an authentication type reports IsAuthenticated as
                // false, so the user is anonymous.
                var identity = new ClaimsIdentity();
                var user = new ClaimsPrincipal(identity);
                return new AuthenticationState(user);
            }
            else
            { //we have valid
                _appStateService.NotifyIsUserLogIn(res.user_email);


                Console.WriteLine("res.access_token : " + (string.IsNullOrEmpty(res.access_token) ? "<empty>" : "***"));
                // Passing an authentication type ("apiauth") is what makes IsAuthenticated true. A
                // null email becomes an empty name.
                var identity = new ClaimsIdentity(
                    new[]
                    {
                         new Claim(ClaimTypes.Name, res.user_email ?? ""),
                    }, "apiauth"); //Tworzenie claimsPrincipala
                var user = new ClaimsPrincipal(identity);

                return new AuthenticationState(user); // tworzenie satatru.
            }

        }


        private async Task RefreshToken()
        {
            // The email is read from the old result and copied onto the new one, so the saved
            // login keeps the same user. A null or unsuccessful response leaves the store
            // untouched.
            var res = _localStoreProvider.LoginResult;
            var userEmail = res.user_email;
            res = await CallOauth(GetTokenContent(refreshToken: res.refresh_token)).ConfigureAwait(false);

            if (res != null && res.Successful)
            {
                res.user_email = userEmail;
                _localStoreProvider.SetLoginResult(res);
                _logger.LogInformation("SetLoginResult with refresh Token");


                MarkUserAsAuthenticated(res.user_email);
            }
        }


        private FormUrlEncodedContent GetTokenContent(string userLogin = null, string userPassword = null, string refreshToken = null)
        {
            // A null or empty refreshToken selects the "password" grant; any other value selects
            // "refresh_token". Client credentials come from configuration keys and are sent in
            // both cases.
            var data = new Dictionary<string, string>
            {
                { "grant_type", string.IsNullOrEmpty(refreshToken) ? "password" : "refresh_token"},
                { "client_secret", _config.GetValue<string>("client_secret")},
                { "client_id", _config.GetValue<string>("client_id")}
            };
            // For example, refreshToken "abc" adds only a refresh_token field, while a null
            // refreshToken adds username and password instead.
            if (refreshToken == null)
            {
                data.Add("username", userLogin);
                data.Add("password", userPassword);
            }
            else
            {
                data.Add("refresh_token", refreshToken);
            }

            return new FormUrlEncodedContent(data);
        }


        /// <summary>
        /// Metoda wywolujaca poproszenie o token usttalająca czas wygaśnięcia we właściwy sposób.
        /// </summary>
        /// <param name="encodedContent"></param>
        private async Task<LoginResult> CallOauth(FormUrlEncodedContent encodedContent)
        {
            // No bearer header is attached, since this request is the one that obtains a token.
            // The request gives up after 15 seconds.
            var httpClient = _httpClientFactory.CreateClient("rennetiaApi"); //nie dodajemy user baerer bo zapytanie o nowy token
            httpClient.Timeout = TimeSpan.FromSeconds(15);


            try
            {
                using HttpResponseMessage response = await httpClient.PostAsync("oauth/v2/token", encodedContent).ConfigureAwait(false);

                // A 400 body is deserialized too, so the caller gets a result marked unsuccessful.
                // Any other status ends in a null return.
                if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.BadRequest)
                {
                    LoginResult res = JsonSerializer.Deserialize<LoginResult>(await response.Content.ReadAsStringAsync(), new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        res.Successful = true;
                        // Converts the relative expires_in seconds into an absolute local time;
                        // e.g. expires_in 3600 at 10:00 gives ExpireOn 11:00, which
                        // GetAuthenticationStateAsync compares with DateTime.Now.
                        res.ExpireOn = DateTime.Now.AddSeconds(res.expires_in);
                    }
                    else
                    {
                        res.Successful = false;
                    }
                    return res;

                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error on CallOauth, msg: " + e.Message);
            }
            // Reached on an exception (including the timeout) or on any status other than 200 and
            // 400.
            return null;

        }

        //User provided their name to the save link, meaning they have successfully logged on
        public void MarkUserAsAuthenticated(string email)
        {
            Console.WriteLine("MarkUserAsAuthenticated " + email);
            _logger.LogInformation("MarkUserAsAuthenticated " + email);

            var identity = new ClaimsIdentity(new[]
                {
                    new Claim(ClaimTypes.Name, email),
                }, "apiauth");

            var user = new ClaimsPrincipal(identity);

            // NotifyAuthenticationStateChanged takes a Task, so the ready state is wrapped with
            // Task.FromResult.
            var authState = Task.FromResult(new AuthenticationState(user));

            _appStateService.NotifyIsUserLogIn(email);
            NotifyAuthenticationStateChanged(authState);
        }

        //Endpoint when user logs out
        public void MarkUserAsLoggedOut()
        {
            Console.WriteLine("MarkUserAsLoggedOut");
            _logger.LogInformation("MarkUserAsLoggedOut");

            // An empty identity is unauthenticated, so subscribers see the user as logged out.
            var identity = new ClaimsIdentity();
            var user = new ClaimsPrincipal(identity);

            var authState = Task.FromResult(new AuthenticationState(user));

            _appStateService.NotifyIsUserLoggedOut();
            NotifyAuthenticationStateChanged(authState);
        }

    }

}
