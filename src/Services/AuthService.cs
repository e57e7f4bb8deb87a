using System.Net.Http.Json;
using System.Text.Json;
using MelviNex.Models.Auth;

namespace MelviNex.Services;

/// <summary>
/// Signs the member in against the API; the token and the user are kept in preferences, so a
/// restart finds them again.
/// </summary>
public class AuthService : IAuthService
{
    private readonly HttpClient _http;
    private static readonly string BaseUrl = Environment.GetEnvironmentVariable("MELVINEX_API_URL") ?? "https://api.community-app.example";
    private const string TokenKey = "auth_token";
    private const string UserKey = "auth_user";
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public UserInfo? CurrentUser { get; private set; }

    public AuthService(HttpClient http)
    {
        _http = http;
        _http.Timeout = TimeSpan.FromSeconds(30);
        // Read here, so the flyout header built at start-up already sees the stored user.
        var json = Preferences.Default.Get<string?>(UserKey, null);
        if (json != null)
            CurrentUser = JsonSerializer.Deserialize<UserInfo>(json, JsonOpts);
    }

    public Task<bool> LoginAsync(string email, string password) =>
        SignInAsync("login", new { email, password });

    public Task<bool> RegisterAsync(string displayName, string email, string password) =>
        SignInAsync("register", new { displayName, email, password });

    /// <summary>
    /// False on a refusal or a network failure; nothing is stored then.
    /// </summary>
    private async Task<bool> SignInAsync(string route, object body)
    {
        try
        {
            var resp = await _http.PostAsJsonAsync($"{BaseUrl}/api/auth/{route}", body);
            if (!resp.IsSuccessStatusCode) return false;
            var result = await resp.Content.ReadFromJsonAsync<AuthResponse>(JsonOpts);
            if (result?.AccessToken is null || result.User is null) return false;

            Preferences.Default.Set(TokenKey, result.AccessToken);
            Preferences.Default.Set(UserKey, JsonSerializer.Serialize(result.User));
            CurrentUser = result.User;
            return true;
        }
        catch { return false; }
    }

    public Task<string?> GetAccessTokenAsync() =>
        Task.FromResult(Preferences.Default.Get<string?>(TokenKey, null));

    public Task LogoutAsync()
    {
        Preferences.Default.Remove(TokenKey);
        Preferences.Default.Remove(UserKey);
        CurrentUser = null;
        return Task.CompletedTask;
    }

    private record AuthResponse(string AccessToken, UserInfo User);
}
