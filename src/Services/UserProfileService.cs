/*
 * Caches the signed-in user's profile fetched from the API and keeps a local avatar image under
 * wwwroot/images in step with it. GetUserProfileAsync fetches once and then reuses the cache,
 * while RefreshUserProfileFromApiAsync always fetches again. Both run under one semaphore, copy
 * the profile's locale into the stored login result, and then reconcile the avatar file by
 * downloading or deleting userAvatar.jpg/png. A logout counter captured before each API call lets
 * a profile fetched across a logout be dropped. The logout handler clears the cache and the avatar
 * files.
 */
using Microsoft.Extensions.Logging;
using System.Net.Http;
using TimeTracking.API;
using TimeTracking.Helpers;
using TimeTracking.Model;
using TimeTracking.Providers;

namespace TimeTracking.Services
{
    public class UserProfileService
    {
        private readonly LocalStoreSQLiteProvider _localStoreProvider;
        private readonly RennetiaApiWrapper _rennetiaApiWrapper;
        private UserProfile? _userProfile;
        private readonly AppStateEventHelper _appStateService;
        private readonly ILogger<UserProfileService> _logger;
        /// <summary>
        /// Serialises both profile loads, so only one fetch and avatar update runs at a time.
        /// </summary>
        private readonly SemaphoreSlim _profileRefreshLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Incremented on each logout; a fetch compares its value before and after the API call to
        /// detect a logout in between.
        /// </summary>
        private int _logOutCount;

        public UserProfileService(LocalStoreSQLiteProvider localStoreProvider, RennetiaApiWrapper rennetiaApiWrapper, AppStateEventHelper appStateService, ILogger<UserProfileService> logger)
        {
            this._localStoreProvider = localStoreProvider;
            this._rennetiaApiWrapper = rennetiaApiWrapper;
            this._appStateService = appStateService;
            // On logout, clearing the cache forces the next GetUserProfileAsync to fetch again,
            // and the counter lets an in-flight fetch notice the logout.
            this._appStateService.OnUserLogOut += () =>
            {
                Interlocked.Increment(ref _logOutCount);
                this._userProfile = null;
                CleanUserAvatar();
            };
            this._logger = logger;
        }

        private void UpdateLocaleFromProfile(UserProfile? profile)
        {
            if (profile == null)
            {
                return;
            }

            // Locale wins over Language when both are set. Nothing is written without a stored
            // login result, or when the values match ignoring case: a stored "en-us" against a
            // profile "en-US" is left alone.
            var newLocale = string.IsNullOrWhiteSpace(profile.Locale) ? profile.Language : profile.Locale;
            if (string.IsNullOrWhiteSpace(newLocale))
            {
                return;
            }

            var login = _localStoreProvider.LoginResult;
            if (login == null)
            {
                return;
            }

            if (string.Equals(login.locale, newLocale, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            login.locale = newLocale;
            _localStoreProvider.SetLoginResult(login);
            _logger.LogInformation("User locale updated in LoginResults: " + login.locale);
        }

        /// <summary>
        /// jpg is checked before png, so if both files exist the jpg is reported. With neither, the
        /// placeholder name is returned along with false.
        /// </summary>
        private bool CheckAvatarFilePath(out string? avatarFileName)
        {
            var imageDirectory = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "images");
            avatarFileName = null;

            var imagePath = Path.Combine(imageDirectory, "userAvatar.jpg");
            if (File.Exists(imagePath))
            {

                avatarFileName = "userAvatar.jpg";
                return true;
            }

            imagePath = Path.Combine(imageDirectory, "userAvatar.png");
            if (File.Exists(imagePath))
            {
                avatarFileName = "userAvatar.png";
                return true;
            }

            avatarFileName = "emptyAvatar.jpg";
            return false;
        }

        private static string? NormalizeAvatarUri(string? avatarUri)
        {
            if (string.IsNullOrWhiteSpace(avatarUri))
            {
                return null;
            }

            var unescaped = System.Text.RegularExpressions.Regex.Unescape(avatarUri);

            return unescaped.Trim();
        }

        private static string ResolveAvatarExtension(string? avatarUri)
        {
            if (string.IsNullOrWhiteSpace(avatarUri))
            {
                return "jpg";
            }

            if (Uri.TryCreate(avatarUri, UriKind.Absolute, out var parsed))
            {
                var ext = Path.GetExtension(parsed.AbsolutePath)?.TrimStart('.').ToLowerInvariant();
                if (ext == "png" || ext == "jpg" || ext == "jpeg")
                {
                    return ext == "jpeg" ? "jpg" : ext;
                }
            }

            // Fallback for relative URIs or paths without a known extension: a ".png" anywhere in
            // the string, even in a query, picks png. Everything else is treated as jpg.
            if (avatarUri.IndexOf(".png", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "png";
            }

            return "jpg";
        }

        private async Task DownloadUserAvatarAsync(string? avatarUri)
        {
            if (string.IsNullOrWhiteSpace(avatarUri))
            {
                return;
            }

            var normalizedAvatarUri = NormalizeAvatarUri(avatarUri);

            var extension = ResolveAvatarExtension(normalizedAvatarUri);
            var imageDirectory = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "images");
            // The file name only carries the extension guessed from the URI; the downloaded bytes
            // are not inspected.
            var avatarPath = Path.Combine(imageDirectory, $"userAvatar.{extension}");

            try
            {
                _logger.LogInformation("Get user Avatar from server from " + normalizedAvatarUri + ", to " + avatarPath);

                using (var httpClient = new HttpClient())
                {
                    var response = await httpClient.GetAsync(normalizedAvatarUri).ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();

                    var avatarData = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                    // Removing the file with the other extension leaves one avatar on disk, since
                    // CheckAvatarFilePath would otherwise prefer a stale jpg over a new png.
                    var alternatePath = Path.Combine(imageDirectory, extension == "png" ? "userAvatar.jpg" : "userAvatar.png");
                    if (File.Exists(alternatePath))
                    {
                        File.Delete(alternatePath);
                    }

                    await File.WriteAllBytesAsync(avatarPath, avatarData).ConfigureAwait(false);

                    // Subscribers are notified only after the file has been fully written.
                    this._appStateService.NotifyIsUserAvatarDownloaded();
                    _logger.LogInformation("User avatar was downloaded");
                }
            }
            catch (Exception e)
            {
                // Network errors, HTTP status errors and file errors are logged and swallowed,
                // leaving the avatar files as they were at that point.
                _logger.LogError(e, $"Error on DownloadUserAvatarAsync on download and save user avatar, fullAvatarUrl: {normalizedAvatarUri}, avatarPath: {avatarPath}, {e.Message}");
            }
        }

        private async Task EnsureAvatarIsCurrentAsync(string? previousAvatarUri, string? currentAvatarUri)
        {
            var previousNormalized = NormalizeAvatarUri(previousAvatarUri);
            var currentNormalized = NormalizeAvatarUri(currentAvatarUri);

            // A profile without an avatar URI means no local avatar file should remain.
            if (string.IsNullOrWhiteSpace(currentNormalized))
            {
                CleanUserAvatar();
                return;
            }

            var extension = ResolveAvatarExtension(currentNormalized);
            var imageDirectory = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "images");
            var expectedFile = Path.Combine(imageDirectory, $"userAvatar.{extension}");
            var hasExpectedLocalFile = File.Exists(expectedFile);
            var avatarUriChanged = !string.Equals(previousNormalized, currentNormalized, StringComparison.OrdinalIgnoreCase);

            // Same URI and the file for its extension exists: nothing to do. Same URI but the file
            // is missing: download it without deleting anything first.
            if (!avatarUriChanged && hasExpectedLocalFile)
            {
                return;
            }

            if (avatarUriChanged)
            {
                _logger.LogInformation($"Avatar URI changed from '{previousNormalized}' to '{currentNormalized}'. Refreshing local avatar file.");
                CleanUserAvatar();
            }

            await DownloadUserAvatarAsync(currentNormalized).ConfigureAwait(false);
        }

        private void CleanUserAvatar()
        {
            var imageDirectory = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "images");
            var candidates = new[]
            {
                Path.Combine(imageDirectory, "userAvatar.jpg"),
                Path.Combine(imageDirectory, "userAvatar.png")
            };

            foreach (var path in candidates)
            {
                // Each path has its own try, so a failure on one still lets the other be deleted.
                try
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                        _logger.LogInformation("User avatar was deleted: " + path);
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Error on CleanUserAvatar, path: " + path);
                }
            }
        }

        public async Task<string?> GetAvatarFileName()
        {
            // A logged-out user always gets the placeholder, and any leftover avatar files are
            // removed.
            if (!_appStateService.IsUserLogin)
            {
                CleanUserAvatar();
                return "emptyAvatar.jpg";
            }

            var profile = await GetUserProfileAsync().ConfigureAwait(false);
            // Passing the same URI twice means it never counts as changed, so a download happens
            // only when the expected local file is missing.
            await EnsureAvatarIsCurrentAsync(profile?.AvatarUri, profile?.AvatarUri).ConfigureAwait(false);

            this.CheckAvatarFilePath(out var imagePath);

            return imagePath;
        }

        public async Task<UserProfile?> GetUserProfileAsync()
        {
            // Fast path without the semaphore. The check is repeated after acquiring it, because
            // another caller may have filled the cache while this one waited.
            if (this._userProfile is not null)
            {
                return this._userProfile;
            }

            await _profileRefreshLock.WaitAsync().ConfigureAwait(false);

            try
            {
                if (this._userProfile is not null)
                {
                    return this._userProfile;
                }

                var logOutCount = _logOutCount;
                var downloadedProfile = await _rennetiaApiWrapper.GetUserProfileAsync().ConfigureAwait(false);
                if (downloadedProfile is not null && logOutCount == _logOutCount)
                {
                    // _userProfile is null here, so previousAvatarUri is null and any non-empty
                    // avatar URI counts as changed: existing files are deleted and the avatar is
                    // downloaded again.
                    var previousAvatarUri = this._userProfile?.AvatarUri;
                    this._userProfile = downloadedProfile;
                    UpdateLocaleFromProfile(this._userProfile);
                    await EnsureAvatarIsCurrentAsync(previousAvatarUri, this._userProfile.AvatarUri).ConfigureAwait(false);
                    _logger.LogInformation("User profile downloaded from API");
                }

                // If the API returned null or a logout happened, the cache stays null and null is
                // returned. Exceptions from the API call propagate, and finally still releases the
                // semaphore.
                return this._userProfile;
            }
            finally
            {
                _profileRefreshLock.Release();
            }
        }

        public async Task<UserProfile?> RefreshUserProfileFromApiAsync()
        {
            // Always calls the API, ignoring the cache. On a null result, a logout during the
            // call, or any exception, the previously cached profile is returned unchanged.
            await _profileRefreshLock.WaitAsync().ConfigureAwait(false);

            try
            {
                var logOutCount = _logOutCount;
                var downloadedProfile = await _rennetiaApiWrapper.GetUserProfileAsync().ConfigureAwait(false);
                if (downloadedProfile is null || logOutCount != _logOutCount)
                {
                    _logger.LogWarning("User profile refresh returned null or the user logged out meanwhile. Keeping previous profile in memory/local store.");
                    return this._userProfile;
                }

                // Captured before the cache is replaced, so a change of avatar URI can be
                // detected.
                var previousAvatarUri = this._userProfile?.AvatarUri;

                this._userProfile = downloadedProfile;
                UpdateLocaleFromProfile(this._userProfile);
                await EnsureAvatarIsCurrentAsync(previousAvatarUri, this._userProfile.AvatarUri).ConfigureAwait(false);
                _logger.LogInformation("User profile refreshed from API");

                return this._userProfile;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while refreshing user profile from API");
                return this._userProfile;
            }
            finally
            {
                _profileRefreshLock.Release();
            }
        }

        public async Task<DateTime?> GetUserLastNotificationDateAsync()
        {
            // Returns null without calling the API when logged out; otherwise the profile may be
            // fetched first.
            if (!this._appStateService.IsUserLogin)
            {
                return null;
            }

            var profile = await this.GetUserProfileAsync().ConfigureAwait(false);
            return profile?.LastNotificationDate;
        }

        public async Task SetUserLastNotificationDateAsync(DateTime? notificationDate)
        {
            // Only the cached profile is updated, and only when a user is logged in and a profile
            // is cached. A null date is ignored, and nothing is sent to the API or stored locally
            // here.
            if (notificationDate != null && notificationDate.HasValue && this._appStateService.IsUserLogin && this._userProfile is not null)
            {
                this._userProfile.LastNotificationDate = notificationDate;
                await Task.CompletedTask;
            }
        }
    }
}
