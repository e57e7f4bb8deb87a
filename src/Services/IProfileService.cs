/*
 * Reads and renames the profile and uploads an avatar file; ProfilePage treats null as failure.
 */
using MelviNex.Models.Auth;

namespace MelviNex.Services;

public interface IProfileService
{
    Task<UserInfo?> GetProfileAsync();
    Task<UserInfo?> UpdateDisplayNameAsync(string displayName);
    Task<string?> UploadAvatarAsync(string filePath);
}
