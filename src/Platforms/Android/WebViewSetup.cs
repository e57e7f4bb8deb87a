/*
 * Registers one step on MAUI's shared WebViewHandler mapper that runs for each WebView the handler
 * sets up. The step turns on JavaScript, DOM storage, file and content access, and media playback
 * that needs no user gesture. It then attaches the app's own chrome client and download listener.
 */
using Android.Webkit;
using Microsoft.Maui.Handlers;
using AndroidWebView = Android.Webkit.WebView;

namespace MelviNex.Platforms.Android;

public static class WebViewSetup
{
    public static void ConfigureHandler()
    {
        // The "BeldaviaWebView" key names this mapping; these settings apply to every WebView the
        // handler creates.
        Microsoft.Maui.Handlers.WebViewHandler.Mapper.AppendToMapping("BeldaviaWebView",
            (handler, view) =>
            {
                // The null-forgiving operator asserts that the native Android view already exists
                // when the mapping runs.
                AndroidWebView webView = handler.PlatformView!;
                webView.Settings.JavaScriptEnabled = true;
                webView.Settings.DomStorageEnabled = true;
                webView.Settings.AllowFileAccess = true;
                webView.Settings.AllowContentAccess = true;
                webView.Settings.MediaPlaybackRequiresUserGesture = false;
                webView.SetWebChromeClient(new BeldaviaWebChromeClient());
                webView.SetDownloadListener(new BeldaviaDownloadListener());
            });
    }
}
