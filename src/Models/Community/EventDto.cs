namespace MelviNex.Models.Community;

/// <summary>
/// An event or a prayer chain; the server writes the labels in French.
/// </summary>
public class EventDto
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string TypeLabel { get; set; } = string.Empty;
    public string DateLabel { get; set; } = string.Empty;
    public int ParticipantCount { get; set; }
    public bool IsParticipant { get; set; }
}
