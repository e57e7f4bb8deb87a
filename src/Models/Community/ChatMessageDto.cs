using System.Globalization;
using System.Text.Json.Serialization;

namespace MelviNex.Models.Community;

public class ChatMessageDto
{
    public string SenderName { get; set; } = string.Empty;
    public bool IsAdmin { get; set; }
    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// The server's timestamp (ISO 8601), or an "HH:mm" set for a message shown before it is sent.
    /// </summary>
    [JsonPropertyName("sentAt")]
    public string? TimeRaw { get; set; }

    /// <summary>
    /// The local time to show, "HH:mm".
    /// </summary>
    [JsonIgnore]
    public string Time => DateTimeOffset.TryParse(TimeRaw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var t)
        ? t.ToLocalTime().ToString("HH:mm")
        : TimeRaw ?? string.Empty;
}
