/*
 * Posts a daily reminder notification from a repeating alarm. Schedule registers an inexact daily
 * RtcWakeup alarm whose broadcast carries the title and message as intent extras, and OnReceive
 * turns those extras into the notification. Cancel removes the alarm through an equal
 * PendingIntent and clears the app's notifications. Both go through Pending, so the alarm they
 * schedule and cancel is the same one.
 */
using Android.App;
using Android.Content;

namespace MelviNex.Platforms.Android;

// Posts the daily reminder when the alarm set by Schedule goes off.
[BroadcastReceiver(Enabled = true, Exported = false)]
public class ReminderReceiver : BroadcastReceiver
{
    const string ChannelId = "daily_reminder";

    public override void OnReceive(Context? context, Intent? intent)
    {
        if (context is null || intent is null) return;
        var manager = (NotificationManager)context.GetSystemService(Context.NotificationService)!;
        Notification.Builder builder;
        if (OperatingSystem.IsAndroidVersionAtLeast(26))
        {
            // From API 26 a notification must go to a channel; creating it on every receive keeps
            // the existing channel, because the id stays the same.
            manager.CreateNotificationChannel(new NotificationChannel(ChannelId, "Rappel quotidien", NotificationImportance.Default));
            builder = new Notification.Builder(context, ChannelId);
        }
        else
            builder = new Notification.Builder(context);
        builder.SetContentTitle(intent.GetStringExtra("title"))
            .SetContentText(intent.GetStringExtra("message"))
            .SetSmallIcon(context.ApplicationInfo!.Icon)
            .SetAutoCancel(true);
        // The fixed id 1 makes each day's reminder replace the previous one instead of stacking.
        manager.Notify(1, builder.Build());
    }

    // Inexact, so no exact-alarm permission is needed; the first trigger is the next hour:minute.
    public static void Schedule(int hour, int minute, string title, string message)
    {
        var now = DateTime.Now;
        var next = now.Date.AddHours(hour).AddMinutes(minute);
        // With hour 8, minute 0 at 09:30, today's 08:00 has passed, so the first trigger is
        // tomorrow at 08:00. A time equal to now also moves to tomorrow.
        if (next <= now) next = next.AddDays(1);
        Alarms.SetInexactRepeating(AlarmType.RtcWakeup, new DateTimeOffset(next).ToUnixTimeMilliseconds(),
            AlarmManager.IntervalDay, Pending(title, message));
    }

    public static void Cancel()
    {
        // Extras are ignored when PendingIntents are matched, so null title and message still find
        // the scheduled alarm.
        Alarms.Cancel(Pending(null, null));
        ((NotificationManager)AppContext.GetSystemService(Context.NotificationService)!).CancelAll();
    }

    static Context AppContext => global::Android.App.Application.Context;

    static AlarmManager Alarms => (AlarmManager)AppContext.GetSystemService(Context.AlarmService)!;

    // Same component and request code every time, so a new schedule replaces the old alarm and
    // Cancel finds it.
    static PendingIntent Pending(string? title, string? message)
    {
        var intent = new Intent(AppContext, typeof(ReminderReceiver));
        intent.PutExtra("title", title);
        intent.PutExtra("message", message);
        // UpdateCurrent overwrites the extras of an existing PendingIntent, so a new title or
        // message takes effect.
        return PendingIntent.GetBroadcast(AppContext, 0, intent, PendingIntentFlags.Immutable | PendingIntentFlags.UpdateCurrent)!;
    }
}
