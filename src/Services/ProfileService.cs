/*
 * Reads the signed-in user's profile, updates the display name and uploads an avatar through
 * /api/profile. Each call first puts the IAuthService bearer token on the shared HttpClient's
 * default headers. Network errors, non-success statuses and unreadable files all come back as
 * null.
 */
using System.Net.Http.Json;
using System.Text.Json;
using MelviNex.Models.Auth;

namespace MelviNex.Services;

public class ProfileService : IProfileService
{
    private readonly HttpClient _http;
    private readonly IAuthService _auth;
    private static readonly string BaseUrl = Environment.GetEnvironmentVariable("MELVINEX_API_URL") ?? "https://api.community-app.example";
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public ProfileService(HttpClient http, IAuthService auth)
    {
        _http = http;
        _auth = auth;
        _http.Timeout = TimeSpan.FromSeconds(30);
    }

    public async Task<UserInfo?> GetProfileAsync()
    {
        try
        {
            await SetAuthHeaderAsync();
            return await _http.GetFromJsonAsync<UserInfo>($"{BaseUrl}/api/profile", JsonOpts);
        }
        catch { return null; }
    }

    public async Task<UserInfo?> UpdateDisplayNameAsync(string displayName)
    {
        try
        {
            await SetAuthHeaderAsync();
            // PostAsJsonAsync-style helpers default to web JSON settings, so the key goes out as
            // "displayName". The result is the UserInfo the server returns, not a local edit.
            var resp = await _http.PutAsJsonAsync($"{BaseUrl}/api/profile", new { DisplayName = displayName });
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<UserInfo>(JsonOpts);
        }
        catch { return null; }
    }

    public async Task<string?> UploadAvatarAsync(string filePath)
    {
        try
        {
            await SetAuthHeaderAsync();
            using var content = new MultipartFormDataContent();
            var bytes = await File.ReadAllBytesAsync(filePath);
            var fileContent = new ByteArrayContent(bytes);
            // The file goes in the "avatar" form field under its own file name and is always
            // labelled image/jpeg.
            fileContent.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("image/jpeg");
            content.Add(fileContent, "avatar", Path.GetFileName(filePath));

            var resp = await _http.PostAsync($"{BaseUrl}/api/profile/avatar", content);
            if (!resp.IsSuccessStatusCode) return null;
            var result = await resp.Content.ReadFromJsonAsync<AvatarResponse>(JsonOpts);
            // Only the URL from the server's reply is returned; a reply without it yields null.
            return result?.AvatarUrl;
        }
        catch { return null; }
    }

    private record AvatarResponse(string AvatarUrl);

    /// <summary>
    /// Like the community service, this overwrites the client-wide Authorization header, and a null
    /// token removes it.
    /// </summary>
    private async Task SetAuthHeaderAsync()
    {
        var token = await _auth.GetAccessTokenAsync();
        _http.DefaultRequestHeaders.Authorization = token != null
            ? new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token) : null;
    }
}
