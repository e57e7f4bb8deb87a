/*
 * Community calls: events and prayer chains share EventDto, an event has posts and can be joined,
 * and the anonymous chat is a Guid session that is started with a name and then read and written.
 * ChatPage treats Guid.Empty from StartChatAsync as failure.
 */
using MelviNex.Models.Community;

namespace MelviNex.Services;

public interface ICommunityService
{
    Task<List<EventDto>> GetEventsAsync();
    Task<List<EventDto>> GetPrayerChainsAsync();
    Task<EventDto?> GetEventDetailAsync(int id);
    Task<List<PostDto>> GetEventPostsAsync(int id);
    Task<bool> JoinEventAsync(int id);
    Task<bool> PostToEventAsync(int id, string content, string? imagePath);
    Task<bool> CreatePrayerChainAsync(string intention, DateTime scheduledAt, int durationMinutes);
    Task<Guid> StartChatAsync(string anonymousName);
    Task<List<ChatMessageDto>> GetChatMessagesAsync(Guid sessionId);
    Task<bool> SendChatMessageAsync(Guid sessionId, string senderName, string content);
    Task<List<SaintDto>> GetSaintsAsync(int? month = null);
}
