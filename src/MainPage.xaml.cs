/*
 * Clears every stored preference when the page is built, then opens a fixed website in the
 * device's external browser.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Storage;

namespace MelviNex;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class MainPage : ContentPage
{
    const string AppUrl = "https://beldavia.evrifen.com/";

    public MainPage()
    {
        InitializeComponent();
        Preferences.Default.Clear();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // This runs on each appearance, so coming back to the page opens the browser again.
        await Browser.OpenAsync(AppUrl, BrowserLaunchMode.External);
    }
}
