/*
 * Holds one login response, with token fields, the user's email and password, and an expiry time;
 * Context stores it keyed on access_token.
 */
using System;

namespace TimeTracking.Model
{
    public class LoginResult
    {
        public bool Successful { get; set; }
        public string error_description { get; set; }
        public int expires_in { get; set; }
        /// <summary>
        /// Primary key in Context, so it must be set and distinct for each saved row.
        /// </summary>
        public string access_token { get; set; }
        public string token_type { get; set; }
        public string scope { get; set; }
        public string refresh_token { get; set; }
        public string user_email { get; set; }
        public string user_pasword { get; set; }
        public string locale { get; set; }
        public DateTime ExpireOn { get; set; }

        public LoginResult()
        {
            
        }
    }
}
