/*
 * Lists themes page by page and fetches a single theme by id from /api/themes, sending no auth
 * header, with a 20-second timeout. Errors give an empty ThemesResponse for lists and null for a
 * single theme.
 */
using System.Net.Http.Json;
using System.Text.Json;
using MelviNex.Models.Themes;

namespace MelviNex.Services;

public class ThemesService : IThemesService
{
    private readonly HttpClient _http;
    private static readonly string BaseUrl = Environment.GetEnvironmentVariable("MELVINEX_API_URL") ?? "https://api.community-app.example";
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public ThemesService(HttpClient http)
    {
        _http = http;
        _http.Timeout = TimeSpan.FromSeconds(20);
    }

    public async Task<ThemesResponse> GetThemesAsync(string? type = null, int page = 1)
    {
        try
        {
            // Page size is fixed at 20 and page is not validated. For example, page 2 with type "a
            // b" gives "?page=2&pageSize=20&type=a%20b", while a null or empty type adds no
            // filter.
            var url = $"{BaseUrl}/api/themes?page={page}&pageSize=20";
            if (!string.IsNullOrEmpty(type)) url += $"&type={Uri.EscapeDataString(type)}";
            return await _http.GetFromJsonAsync<ThemesResponse>(url, JsonOpts) ?? new ThemesResponse();
        }
        catch { return new ThemesResponse(); }
    }

    public async Task<ThemeDto?> GetThemeAsync(int id)
    {
        try
        {
            return await _http.GetFromJsonAsync<ThemeDto>($"{BaseUrl}/api/themes/{id}", JsonOpts);
        }
        catch { return null; }
    }
}
