/*
 * Holds an email and password pair, with no validation attributes applied.
 */
using System.ComponentModel.DataAnnotations;

namespace TimeTracking.Model
{
    public class LoginModel
    {
        public string Email { get; set; }
        public string Password { get; set; }
    }
}
