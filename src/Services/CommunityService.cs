/*
 * Wraps the community REST endpoints for events, prayer chains, anonymous chat and the saints
 * calendar under one base URL. Most calls first put the IAuthService token on the shared
 * HttpClient's default headers and then send their request. The three chat calls skip that step,
 * so they carry whatever Authorization header the client last held. Every public method catches
 * all exceptions and reports failure as an empty list, null, false or Guid.Empty.
 */
using System.Net.Http.Json;
using System.Text.Json;
using MelviNex.Models.Community;

namespace MelviNex.Services;

public class CommunityService : ICommunityService
{
    private readonly HttpClient _http;
    private readonly IAuthService _auth;
    /// <summary>
    /// The base URL is read once when the type initializes, so changing the environment variable
    /// later has no effect.
    /// </summary>
    private static readonly string BaseUrl = Environment.GetEnvironmentVariable("MELVINEX_API_URL") ?? "https://api.community-app.example";
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public CommunityService(HttpClient http, IAuthService auth)
    {
        _http = http;
        _auth = auth;
        // HttpClient throws if Timeout is set after the client has sent its first request, so the
        // injected client must still be unused here.
        _http.Timeout = TimeSpan.FromSeconds(30);
    }

    public async Task<List<EventDto>> GetEventsAsync()
    {
        try
        {
            await SetAuthHeaderAsync();
            // GetFromJsonAsync throws on a non-success status, and the catch turns that into an
            // empty list; a literal JSON null body also becomes an empty list.
            var result = await _http.GetFromJsonAsync<List<EventDto>>($"{BaseUrl}/api/community/events", JsonOpts);
            return result ?? new();
        }
        catch { return new(); }
    }

    public async Task<List<EventDto>> GetPrayerChainsAsync()
    {
        try
        {
            await SetAuthHeaderAsync();
            // Prayer chains are read into the same EventDto shape that events use.
            var result = await _http.GetFromJsonAsync<List<EventDto>>($"{BaseUrl}/api/community/prayers", JsonOpts);
            return result ?? new();
        }
        catch { return new(); }
    }

    public async Task<EventDto?> GetEventDetailAsync(int id)
    {
        try
        {
            await SetAuthHeaderAsync();
            return await _http.GetFromJsonAsync<EventDto>($"{BaseUrl}/api/community/events/{id}", JsonOpts);
        }
        catch { return null; }
    }

    public async Task<List<PostDto>> GetEventPostsAsync(int id)
    {
        try
        {
            await SetAuthHeaderAsync();
            var result = await _http.GetFromJsonAsync<List<PostDto>>($"{BaseUrl}/api/community/events/{id}/posts", JsonOpts);
            return result ?? new();
        }
        catch { return new(); }
    }

    public async Task<bool> JoinEventAsync(int id)
    {
        try
        {
            await SetAuthHeaderAsync();
            // Passing null content sends the POST with no body; only the status code is used.
            var resp = await _http.PostAsync($"{BaseUrl}/api/community/events/{id}/join", null);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public async Task<bool> PostToEventAsync(int id, string content, string? imagePath)
    {
        try
        {
            await SetAuthHeaderAsync();
            
            // With an image, the request is multipart, with a "content" text part and an "image"
            // file part; without one, it is a JSON body of the form {"content": ...}.
            if (imagePath != null)
            {
                using var form = new MultipartFormDataContent();
                form.Add(new StringContent(content), "content");
                // The whole file is read into memory, and a missing or unreadable path throws and
                // returns false.
                var imageBytes = await File.ReadAllBytesAsync(imagePath);
                var imageContent = new ByteArrayContent(imageBytes);
                // Every image is labelled image/jpeg, whatever the file's actual format.
                imageContent.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("image/jpeg");
                form.Add(imageContent, "image", Path.GetFileName(imagePath));
                
                var resp = await _http.PostAsync($"{BaseUrl}/api/community/events/{id}/posts", form);
                return resp.IsSuccessStatusCode;
            }

            var resp2 = await _http.PostAsJsonAsync($"{BaseUrl}/api/community/events/{id}/posts", new { content });
            return resp2.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public async Task<bool> CreatePrayerChainAsync(string intention, DateTime scheduledAt, int durationMinutes)
    {
        try
        {
            await SetAuthHeaderAsync();
            var resp = await _http.PostAsJsonAsync($"{BaseUrl}/api/community/prayers", new
            {
                intention, scheduledAt, durationMinutes
            });
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // ── Chat ────────────────────────────
    private record ChatStartResponse(Guid SessionId);
    /// <summary>
    /// Used as the fallback shape when the chat endpoint wraps its messages in a session object
    /// instead of returning a bare array.
    /// </summary>
    private record ChatSessionResponse(List<ChatMessageDto> Messages);

    public async Task<Guid> StartChatAsync(string anonymousName)
    {
        try
        {
            var resp = await _http.PostAsJsonAsync($"{BaseUrl}/api/community/chat/start",
                new { anonymousName });
            // Guid.Empty is this service's marker for "no session started".
            if (!resp.IsSuccessStatusCode) return Guid.Empty;
            var data = await resp.Content.ReadFromJsonAsync<ChatStartResponse>(JsonOpts);
            return data?.SessionId ?? Guid.Empty;
        }
        catch { return Guid.Empty; }
    }

    public async Task<List<ChatMessageDto>> GetChatMessagesAsync(Guid sessionId)
    {
        try
        {
            var url      = $"{BaseUrl}/api/community/chat/{sessionId}";
            var response = await _http.GetAsync(url);
            // The body is read before the status check, and it is thrown away on failure.
            var body     = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
                return new List<ChatMessageDto>();

            // Accept either a bare list or a session object holding the messages
            try
            {
                // An object body such as {"messages":[...]} makes list deserialization throw
                // JsonException, which is swallowed so the session shape is tried next. A body of
                // JSON null gives null here, then a null session below, and so an empty list.
                var list = JsonSerializer.Deserialize<List<ChatMessageDto>>(body, JsonOpts);
                if (list != null) return list;
            }
            catch { }

            var session = JsonSerializer.Deserialize<ChatSessionResponse>(body, JsonOpts);
            return session?.Messages ?? new List<ChatMessageDto>();
        }
        catch (Exception) { return new List<ChatMessageDto>(); }
    }

    public async Task<bool> SendChatMessageAsync(Guid sessionId,
        string senderName, string content)
    {
        try
        {
            var url     = $"{BaseUrl}/api/community/chat/{sessionId}/send";
            var payload = new { senderName, content };
            var resp    = await _http.PostAsJsonAsync(url, payload);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception) { return false; }
    }

    // ── Saints Calendar ────────────
    public async Task<List<SaintDto>> GetSaintsAsync(int? month = null)
    {
        try
        {
            await SetAuthHeaderAsync();
            // The month is not range-checked: month 3 gives "?month=3", and any other int is sent
            // as is.
            var url = month.HasValue
                ? $"{BaseUrl}/api/community/saints?month={month}"
                : $"{BaseUrl}/api/community/saints";
            return await _http.GetFromJsonAsync<List<SaintDto>>(url, JsonOpts) ?? new();
        }
        catch { return new(); }
    }
    /// <summary>
    /// This changes DefaultRequestHeaders on the shared client, so the header persists for every
    /// later request on it, including the chat calls. A null token clears the header instead of
    /// leaving the old one in place.
    /// </summary>
    private async Task SetAuthHeaderAsync()
    {
        var token = await _auth.GetAccessTokenAsync();
        _http.DefaultRequestHeaders.Authorization = token != null
            ? new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token) : null;
    }
}
