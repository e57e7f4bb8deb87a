/*
 * Shows three image slides in a carousel and shows the start button only on the last slide.
 * Finishing asks for notification permission. If it is granted, it schedules a daily 8:00 reminder
 * and starts fetching a push token without waiting. It then records that the first launch is done
 * and replaces the main page with the shell. If anything throws along the way, it still records
 * the first launch and opens the shell.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Storage;
using MelviNex.Models;
using MelviNex.Services;

namespace MelviNex;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class OnboardingPage : ContentPage
{
    private readonly List<OnboardingSlide> _slides;
    /// <summary>
    /// Position of the shown slide in _slides, kept up to date by OnSlideChanged.
    /// </summary>
    private int _currentIndex;

    public OnboardingPage()
    {
        InitializeComponent();

        _slides = new List<OnboardingSlide>
        {
            new() { ImageSource = "slide1.png" },
            new() { ImageSource = "slide2.png" },
            new() { ImageSource = "slide3.png" },
        };

        SlidesCarousel.ItemsSource = _slides;
        SlidesCarousel.IndicatorView = null;
    }

    private void OnSlideChanged(object sender, CurrentItemChangedEventArgs e)
    {
        if (e.CurrentItem is OnboardingSlide slide)
        {
            _currentIndex = _slides.IndexOf(slide);
            // With three slides, index 2 equals Count - 1, so the button shows; at indices 0 and 1
            // it stays hidden.
            StartButton.IsVisible = _currentIndex == _slides.Count - 1;
        }
    }

    private async void OnActionClicked(object sender, EventArgs e)
    {
        await FinishOnboardingAsync();
    }

    private async Task FinishOnboardingAsync()
    {
        try
        {
            var services = IPlatformApplication.Current!.Services;

            // Demander la permission de notifications Android
            var notificationService = services.GetService<INotificationService>();
            // GetService returns null when no service is registered, and then permission and
            // reminders are skipped.
            if (notificationService != null)
            {
                var granted = await notificationService.RequestPermissionAsync();
                if (granted)
                {
                    // Planifier le rappel quotidien à 8h00
                    await notificationService.ScheduleDailyReminderAsync(
                        8, 0,
                        "MelviNex — Lecture du jour",
                        "Votre lecture quotidienne vous attend !"
                    );

                    // Récupérer le token FCM en arrière-plan (fire and forget)
                    _ = notificationService.GetFcmTokenAsync();
                }
            }

            Preferences.Default.Set("IsFirstLaunch", false);
            var authService = services.GetRequiredService<IAuthService>();
            Application.Current!.MainPage = new AppShell(authService);
        }
        catch (Exception)
        {
            // En cas d'erreur, aller directement à l'accueil (normal si anonyme)
            Preferences.Default.Set("IsFirstLaunch", false);
            // The service is resolved again here because the variable from the try block is out of
            // scope.
            var authService = IPlatformApplication.Current!.Services.GetRequiredService<IAuthService>();
            Application.Current!.MainPage = new AppShell(authService);
        }
    }
}
