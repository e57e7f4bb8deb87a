/*
 * Builds the app's main Shell. It registers routes for the login, register and themes pages,
 * builds the flyout header and menu in code, and gives each tab a template that takes its services
 * from the app's service provider when the page is created. Menu rows close the flyout first. They
 * then either jump to an absolute shell route or push a page onto the current navigation stack.
 * Logging out asks for confirmation, calls the auth service, then replaces the main page with a
 * fresh AppShell that uses the same auth service, which resets all navigation.
 */
using Microsoft.Extensions.DependencyInjection;
using MelviNex.Services;
using MelviNex.Views.Auth;
using MelviNex.Views.Bible;
using MelviNex.Views.Home;
using MelviNex.Views.Community;
using MelviNex.Views.Profile;
using MelviNex.Views.Shell;
using MelviNex.Views.Themes;

namespace MelviNex;

public partial class AppShell : Shell
{
    /// <summary>
    /// Kept so logout can sign out and hand the same service to the replacement shell.
    /// </summary>
    private readonly IAuthService _auth;

    public AppShell(IAuthService auth)
    {
        InitializeComponent();
        _auth = auth;

        // Services come from the running platform application, not the constructor, so the route
        // factories and templates below resolve their dependencies at the moment each page is
        // built.
        var services = IPlatformApplication.Current!.Services;
        Routing.RegisterRouteOnce("LoginPage", new FuncRouteFactory(() => new LoginPage(services.GetRequiredService<IAuthService>())));
        Routing.RegisterRouteOnce("RegisterPage", new FuncRouteFactory(() => new RegisterPage(services.GetRequiredService<IAuthService>())));
        Routing.RegisterRouteOnce("ThemesPage", new FuncRouteFactory(() => new ThemesPage(services.GetRequiredService<IThemesService>())));

        // The header gets the injected auth service directly, not one resolved from the provider.
        FlyoutHeader = new FlyoutHeaderView(auth);
        FlyoutContent = BuildFlyoutContent(services);

       // ContentTemplate delays page construction until the tab is first shown, so these lambdas
       // run later, not while the constructor runs.
       HomeShell.ContentTemplate     = new DataTemplate(() => new HomePage(services.GetRequiredService<IHomeService>(), services.GetRequiredService<IAuthService>(), services.GetRequiredService<IBibleService>(), services.GetRequiredService<ICommunityService>()));
        CommunityShell.ContentTemplate = new DataTemplate(() => new CommunityPage(services.GetRequiredService<ICommunityService>(), services.GetRequiredService<IAuthService>()));
        ChatShell.ContentTemplate      = new DataTemplate(() => new ChatPage(services.GetRequiredService<ICommunityService>(), services.GetRequiredService<IAuthService>()));
        ProfileShell.ContentTemplate   = new DataTemplate(() => new ProfilePage(services.GetRequiredService<IAuthService>(), services.GetRequiredService<IProfileService>(), services.GetRequiredService<IBibleService>(), services.GetRequiredService<BibleSyncService>()));

    }

    /// <summary>
    /// Children are added in menu order: five main destinations, a divider, the account heading,
    /// then three account items. The stack is wrapped in a ScrollView so a long menu can scroll.
    /// </summary>
    private View BuildFlyoutContent(IServiceProvider services)
    {
        var stack = new VerticalStackLayout { BackgroundColor = Colors.White };

        // Items navigation principale
        stack.Children.Add(FlyoutItem("🏠", "Accueil",      "#F0E8FF", true,  async () => {
            // The flyout is closed before navigating so the drawer does not stay open over the new
            // page.
            FlyoutIsPresented = false;
            // The leading "//" makes the route absolute, so this switches to that shell item
            // instead of pushing onto the stack.
            await GoToAsync("//HomePage");
        }));
        stack.Children.Add(FlyoutItem("📖", "Bible",       null,       false, async () => {
            FlyoutIsPresented = false;
            await GoToAsync("//BooksPage");
        }));
        stack.Children.Add(FlyoutItem("📚", "Thèmes",       null,       false, async () => {
    FlyoutIsPresented = false;
    // Pushed onto the current page's stack, so going back returns to the previous page. A new
    // ThemesPage is built on every tap.
    await Navigation.PushAsync(new ThemesPage(services.GetRequiredService<IThemesService>()));
}));
        stack.Children.Add(FlyoutItem("📅", "Évènements",  null,       false, async () => {
            FlyoutIsPresented = false;
            await GoToAsync("//CommunityPage");
        }));
        stack.Children.Add(FlyoutItem("💬", "Chat",         null,       false, async () => {
            FlyoutIsPresented = false;
            await GoToAsync("//ChatPage");
        }));

        stack.Children.Add(new BoxView { HeightRequest = 1, Color = Color.FromArgb("#F0F0F0"), Margin = new Thickness(20, 8) });

        stack.Children.Add(new Label
        {
            Text = "MON COMPTE", FontSize = 11, FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#AAAAAA"),
            Margin = new Thickness(20, 4, 20, 4)
        });

        // Items spécifiques flyout
        stack.Children.Add(FlyoutItem("👤", "Mon profil",  null, false, async () => {
            FlyoutIsPresented = false;
            await GoToAsync("//ProfilePage");
        }));
        stack.Children.Add(FlyoutItem("♡", "Mes favoris", null, false, async () => {
    FlyoutIsPresented = false;
    await Navigation.PushAsync(new FavoritesPage(services.GetRequiredService<IBibleService>()));
}));
        stack.Children.Add(FlyoutItem("📝", "Mes notes",   null,    false, async () => {
            FlyoutIsPresented = false;
            await Navigation.PushAsync(new NotesPage(services.GetRequiredService<IBibleService>()));
        }));

        return new ScrollView { Content = stack };
    }

    /// <summary>
    /// Builds one tappable menu row with a 28-unit icon column and a star-sized title column. When
    /// activeBg is given it must be a hex string that Color.FromArgb accepts; null leaves the row
    /// transparent. The active flag only sets colours and weight, and it is fixed when the row is
    /// built.
    /// </summary>
    private static View FlyoutItem(string icon, string title, string? activeBg, bool active, Func<Task> action)
    {
        var row = new Grid
        {
            Padding = new Thickness(20, 13),
            BackgroundColor = activeBg != null ? Color.FromArgb(activeBg) : Colors.Transparent,
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(28),
                new ColumnDefinition(GridLength.Star)
            }
        };

        var iconLbl = new Label
        {
            Text = icon,
            FontSize = icon == "abc" ? 15 : 20,
            FontAttributes = icon == "abc" ? FontAttributes.Bold : FontAttributes.None,
            TextColor = active ? Color.FromArgb("#3D0066") : Color.FromArgb("#555555"),
            VerticalOptions = LayoutOptions.Center
        };

        var titleLbl = new Label
        {
            Text = title,
            FontSize = 15,
            FontAttributes = active ? FontAttributes.Bold : FontAttributes.None,
            TextColor = active ? Color.FromArgb("#3D0066") : Color.FromArgb("#1A1A1A"),
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };

        row.Children.Add(iconLbl);
        Grid.SetColumn(titleLbl, 1);
        row.Children.Add(titleLbl);

        // The tap runs the async action through a Command. For example, tapping "Bible" closes the
        // flyout and then awaits GoToAsync("//BooksPage").
        var tap = new TapGestureRecognizer
        {
            Command = new Command(async () => await action())
        };
        row.GestureRecognizers.Add(tap);

        return row;
    }

    private async void OnMenuProfilTapped(object sender, TappedEventArgs e)
    {
        FlyoutIsPresented = false;
        await GoToAsync("//ProfilePage");
    }

    private async void OnMenuNotesTapped(object sender, TappedEventArgs e)
    {
        FlyoutIsPresented = false;
        var page = new NotesPage(IPlatformApplication.Current!.Services.GetRequiredService<IBibleService>());
        await Navigation.PushAsync(page);
    }

    private async void OnLogoutTapped(object sender, TappedEventArgs e)
    {
        FlyoutIsPresented = false;

        // The alert is shown on the application's main page and returns true only when "Oui" is
        // chosen.
        bool confirm = await Application.Current!.MainPage!.DisplayAlert(
            "Déconnexion", "Veux-tu te déconnecter ?", "Oui", "Annuler");
        if (!confirm) return;

        await _auth.LogoutAsync();
        // Replacing MainPage with a new shell drops all navigation state. The constructor runs
        // again and rebuilds the flyout, routes and tab templates.
        Application.Current!.MainPage = new AppShell(_auth);
    }
}
