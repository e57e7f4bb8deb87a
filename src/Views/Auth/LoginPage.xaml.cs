/*
 * Signs a user in from the e-mail and password fields. Empty fields stop with an alert before any
 * call is made. While LoginAsync runs the button is disabled and the spinner turns. A false result
 * shows an alert and keeps the form. The register link opens the shell's RegisterPage route, and
 * back pops the navigation stack.
 */
using MelviNex.Services;

namespace MelviNex.Views.Auth;

using Shell = Microsoft.Maui.Controls.Shell;

public partial class LoginPage : ContentPage
{
    private readonly IAuthService _auth;

    public LoginPage(IAuthService auth)
    {
        InitializeComponent();
        _auth = auth;
    }

    private async void OnLoginClicked(object sender, EventArgs e)
    {
        // The e-mail is trimmed, but the password is passed exactly as typed, spaces included.
        var email = EmailEntry.Text?.Trim();
        var password = PasswordEntry.Text;
        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
        {
            await DisplayAlert("Connexion", "Renseigne ton e-mail et ton mot de passe.", "OK");
            return;
        }

        LoginButton.IsEnabled = false;
        Spinner.IsVisible = Spinner.IsRunning = true;
        var ok = await _auth.LoginAsync(email, password);
        Spinner.IsVisible = Spinner.IsRunning = false;
        LoginButton.IsEnabled = true;

        if (!ok)
        {
            await DisplayAlert("Connexion refusée", "E-mail ou mot de passe incorrect.", "OK");
            return;
        }

        // As on logout, a new shell makes the header and the pages read the signed-in state.
        Application.Current!.MainPage = new AppShell(_auth);
    }

    private async void OnRegisterTapped(object sender, TappedEventArgs e)
        => await Shell.Current.GoToAsync("RegisterPage");

    private async void OnBackTapped(object sender, TappedEventArgs e)
        => await Navigation.PopAsync();
}
