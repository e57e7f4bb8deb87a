/*
 * One post on an event: author name, a ready-made age text and the content.
 */
namespace MelviNex.Models.Community;

public class PostDto
{
    public string AuthorName { get; set; } = string.Empty;
    public string TimeAgo { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
}
