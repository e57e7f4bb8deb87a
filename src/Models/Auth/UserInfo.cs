/*
 * A user's display name, e-mail, optional avatar URL and CanAnnotate flag, as the profile page
 * shows them.
 */
namespace MelviNex.Models.Auth;

public class UserInfo
{
    public string DisplayName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string? AvatarUrl { get; set; }
    public bool CanAnnotate { get; set; }
}
