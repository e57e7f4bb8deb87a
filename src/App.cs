using MelviNex.Services;

namespace MelviNex;

public class App : Application
{
    private readonly IAuthService _auth;

    public App(IAuthService auth) => _auth = auth;

    /// <summary>
    /// The onboarding shows until it has been finished once; later launches open the shell.
    /// </summary>
    protected override Window CreateWindow(IActivationState? activationState) =>
        new(Preferences.Default.Get("IsFirstLaunch", true) ? new OnboardingPage() : new AppShell(_auth));
}
