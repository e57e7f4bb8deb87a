namespace MelviNex.Controls;

/// <summary>
/// The app's top bar; its ☰ opens the flyout.
/// </summary>
public partial class AppHeaderView : ContentView
{
    public AppHeaderView()
    {
        InitializeComponent();
    }

    private void OnMenuTapped(object sender, TappedEventArgs e) => Shell.Current.FlyoutIsPresented = true;
}
