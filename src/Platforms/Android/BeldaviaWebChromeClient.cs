using Android.Webkit;

namespace MelviNex.Platforms.Android;

public class BeldaviaWebChromeClient : WebChromeClient
{
    // Every resource the page asks for (camera, microphone, protected media) is granted.
    public override void OnPermissionRequest(PermissionRequest? request)
    {
        request?.Grant(request.GetResources());
    }
}
