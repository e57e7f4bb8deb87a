using Microsoft.Maui.ApplicationModel;

namespace MelviNex.Services;

public class NotificationService : INotificationService
{
    public async Task<bool> RequestPermissionAsync()
    {
        // Only Android 13 and later have a runtime notification permission; older versions report
        // granted without asking.
        if (OperatingSystem.IsAndroidVersionAtLeast(33))
        {
            var status = await Permissions.RequestAsync<Permissions.PostNotifications>();
            return status == PermissionStatus.Granted;
        }
        return true;
    }

    public Task<string?> GetFcmTokenAsync()
    {
        // The token is only read from preferences; null until something else stores it under
        // "FcmToken".
        var token = Preferences.Default.Get<string?>("FcmToken", null);
        return Task.FromResult(token);
    }

    /// <summary>
    /// On Android, shows the notification every day at hour:minute; elsewhere schedules nothing.
    /// </summary>
    public Task ScheduleDailyReminderAsync(int hour, int minute, string title, string message)
    {
#if ANDROID
        MelviNex.Platforms.Android.ReminderReceiver.Schedule(hour, minute, title, message);
#endif
        return Task.CompletedTask;
    }

    public Task CancelAllAsync()
    {
#if ANDROID
        MelviNex.Platforms.Android.ReminderReceiver.Cancel();
#endif
        return Task.CompletedTask;
    }
}
