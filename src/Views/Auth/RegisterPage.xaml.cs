/*
 * Creates an account from name, e-mail and password. All three must be non-empty; the name and
 * e-mail are trimmed, and the password is kept as typed. The button stays disabled while
 * RegisterAsync runs. A false result keeps the form and shows an alert. On success a new AppShell
 * built with the same auth service replaces the main page, as LoginPage does.
 */
using MelviNex.Services;

namespace MelviNex.Views.Auth;

public partial class RegisterPage : ContentPage
{
    private readonly IAuthService _auth;

    public RegisterPage(IAuthService auth)
    {
        InitializeComponent();
        _auth = auth;
    }

    private async void OnRegisterClicked(object sender, EventArgs e)
    {
        var name = NameEntry.Text?.Trim();
        var email = EmailEntry.Text?.Trim();
        var password = PasswordEntry.Text;
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
        {
            await DisplayAlert("Inscription", "Renseigne ton nom, ton e-mail et un mot de passe.", "OK");
            return;
        }

        RegisterButton.IsEnabled = false;
        Spinner.IsVisible = Spinner.IsRunning = true;
        var ok = await _auth.RegisterAsync(name, email, password);
        Spinner.IsVisible = Spinner.IsRunning = false;
        RegisterButton.IsEnabled = true;

        if (!ok)
        {
            await DisplayAlert("Inscription impossible", "Ce compte n'a pas pu être créé. L'e-mail est peut-être déjà utilisé.", "OK");
            return;
        }

        Application.Current!.MainPage = new AppShell(_auth);
    }

    private async void OnBackTapped(object sender, TappedEventArgs e)
        => await Navigation.PopAsync();
}
