using Android.Content;
using Android.Webkit;
using AndroidUri = Android.Net.Uri;

namespace MelviNex.Platforms.Android;

public class BeldaviaDownloadListener : Java.Lang.Object, IDownloadListener
{
    // The URL goes to the system, so a browser or the download manager fetches the file.
    public void OnDownloadStart(string? url, string? userAgent, string? contentDisposition, string? mimetype, long contentLength)
    {
        var intent = new Intent(Intent.ActionView, AndroidUri.Parse(url));
        intent.AddFlags(ActivityFlags.NewTask);
        global::Android.App.Application.Context.StartActivity(intent);
    }
}
