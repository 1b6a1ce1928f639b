/*
 * Asynchronous contract for logging in, refreshing the token and logging out.
 */
using TimeTracking.Model;

namespace TimeTracking.Services
{
    public interface IAuthService
    {
        Task<LoginResult> Login(LoginModel loginModel);
        Task RefreshToken();
        Task Logout();
    }
}
