/*
 * Obtains OAuth tokens from the backend with the password grant or the refresh-token grant. A
 * successful result is stored in the SQLite-backed local store, and the user is marked
 * authenticated on the authentication state provider. Both flows use GetTokenContent to build the
 * form body and CallOauth to post it, and a failed refresh logs the user out. The state provider
 * is cast to ApiAuthenticationStateProvider, so it must be registered as that type.
 */
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using TimeTracking.Model;
using TimeTracking.Providers;

namespace TimeTracking.Services
{
    public class AuthService : IAuthService
    {
        private readonly IHttpClientFactory _httpClientFactory;


        private readonly AuthenticationStateProvider _authenticationStateProvider;

        private readonly LocalStoreSQLiteProvider _localStorage;
        private readonly ILogger<AuthService> _logger;
        private readonly IConfiguration _config;

        public AuthService(IHttpClientFactory httpClientFactory,
            AuthenticationStateProvider authenticationStateProvider,
            LocalStoreSQLiteProvider localStorage, IConfiguration config,
            ILogger<AuthService> logger)
        {
            _httpClientFactory = httpClientFactory;
            _authenticationStateProvider = authenticationStateProvider;
            _localStorage = localStorage;
            _config = config;
            _logger = logger;
        }

        public async Task<LoginResult> Login(LoginModel loginModel)
        {




            // res is null when the request threw or returned a status other than 200 or 400.
            LoginResult res = await CallOauth(GetTokenContent(userLogin: loginModel.Email, userPassword: loginModel.Password)).ConfigureAwait(false);
            if (res != null && res.Successful)
            {

                // The email is stored with the result so RefreshToken can copy it onto the next
                // result.
                res.user_email = loginModel.Email;
                _logger.LogInformation("SetLoginResult");
                _localStorage.SetLoginResult(res);


                ((ApiAuthenticationStateProvider)_authenticationStateProvider).MarkUserAsAuthenticated(loginModel.Email);

            }
            else
            {
                if (res is null)
                {
                    // A null is replaced by an unsuccessful result so callers always get an
                    // object; a 400 result keeps the server's own error fields.
                    res = new LoginResult();
                    res.Successful = false;
                    res.error_description = "Error with connection to server";
                }
            }

            return res;
        }

        public async Task RefreshToken()
        {
            // Relies on a stored result from an earlier login; its refresh_token drives the
            // refresh grant.
            LoginResult res = _localStorage.LoginResult;

            // Saved before res is replaced, because the new result gets the email copied onto it.
            var userEmail = res.user_email;
            res = await CallOauth(GetTokenContent(refreshToken: res.refresh_token)).ConfigureAwait(false);
            if (res != null && res.Successful)
            {

                res.user_email = userEmail;
                _localStorage.SetLoginResult(res);
                _logger.LogInformation("SetLoginResult with refresh Token");
                ((ApiAuthenticationStateProvider)_authenticationStateProvider).MarkUserAsAuthenticated(res.user_email);

            }
            else
            {
                // Any failure, whether rejected or unreachable, logs the user out.
                await Logout().ConfigureAwait(false);
            }
        }

        public async Task Logout()
        {
            await Task.Run(() => ((ApiAuthenticationStateProvider)_authenticationStateProvider).MarkUserAsLoggedOut()).ConfigureAwait(false);
        }
   
        /// <summary>
        /// grant_type is "password" for a login or "refresh_token" for a refresh. A login adds
        /// username and password, and a refresh adds refresh_token. Client id and secret come from
        /// configuration on both paths.
        /// </summary>
        private FormUrlEncodedContent GetTokenContent(string userLogin= null, string userPassword= null, string refreshToken= null)
        {
            Dictionary<string, string> items = new Dictionary<string, string>()
                {
                   { "grant_type" , string.IsNullOrEmpty(refreshToken) ?"password":"refresh_token"} ,
                    { "client_secret", _config.GetValue<string>( "client_secret") },
                    { "client_id", _config.GetValue<string>("client_id") }
                };

            if (refreshToken == null)
            {
                items.Add("username", userLogin);
                items.Add("password", userPassword);
            }
            else
            {
                items.Add("refresh_token", refreshToken);
            }
            return new FormUrlEncodedContent(items);
        }

        private async Task<LoginResult> CallOauth(FormUrlEncodedContent encodedContent)
        {                  
            // Named client created per call; the 15 second timeout is set on this instance only.
            var httpClient = _httpClientFactory.CreateClient("rennetiaApi");
            httpClient.Timeout = TimeSpan.FromSeconds(15);
            try
            {
                var response = await httpClient.PostAsync("oauth/v2/token", encodedContent).ConfigureAwait(false);

                // A 400 body is still parsed so the server's error_description reaches the caller;
                // any other status falls through to null.
                if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.BadRequest)
                {
                    var res = JsonSerializer.Deserialize<LoginResult>(await response.Content.ReadAsStringAsync(), new JsonSerializerOptions() { PropertyNameCaseInsensitive = true });
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        res.Successful = true;
                        // Expiry is local time plus expires_in seconds; for example, 3600 gives a
                        // time one hour from now.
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
                // Network errors, timeouts and parse failures become null, which Login turns into
                // a connection-error result.
                _logger.LogError(e, "Error on CallOauth, msg: " + e.Message);
                return null;
            }
            return null;
        }
    }
}
