/*
 * Fetches the home screen's HomeData from /api/home, using the MELVINEX_API_URL base or a default,
 * and sends no auth header. The client timeout is 15 seconds. Any failure, including a non-success
 * status, yields null.
 */
using System.Net.Http.Json;
using System.Text.Json;
using MelviNex.Models.Home;

namespace MelviNex.Services;

public class HomeService : IHomeService
{
    private readonly HttpClient _http;
    private static readonly string BaseUrl = Environment.GetEnvironmentVariable("MELVINEX_API_URL") ?? "https://api.community-app.example";
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public HomeService(HttpClient http)
    {
        _http = http;
        _http.Timeout = TimeSpan.FromSeconds(15);
    }

    public async Task<HomeData?> GetHomeDataAsync()
    {
        try
        {
            return await _http.GetFromJsonAsync<HomeData>($"{BaseUrl}/api/home", JsonOpts);
        }
        catch { return null; }
    }
}
