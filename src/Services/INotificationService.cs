/*
 * Notification permission, the FCM token, a daily reminder at an hour and minute, and cancelling
 * all.
 */
namespace MelviNex.Services;

public interface INotificationService
{
    Task<bool> RequestPermissionAsync();
    Task<string?> GetFcmTokenAsync();
    Task ScheduleDailyReminderAsync(int hour, int minute, string title, string message);
    Task CancelAllAsync();
}
