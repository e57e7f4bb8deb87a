/*
 * Sign-in contract: login and registration report success as a bool, and pages treat a null
 * CurrentUser as signed out.
 */
using MelviNex.Models.Auth;

namespace MelviNex.Services;

public interface IAuthService
{
    UserInfo? CurrentUser { get; }
    Task<bool> LoginAsync(string email, string password);
    Task<bool> RegisterAsync(string displayName, string email, string password);
    Task<string?> GetAccessTokenAsync();
    Task LogoutAsync();
}
