using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using MelviNex.Data;
using Microsoft.Maui.Hosting;
#if ANDROID
using MelviNex.Platforms.Android;
#endif
using MelviNex.Services;

namespace MelviNex;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                fonts.AddFont("KASTROO.ttf", "Kastroo");
            });

        builder.Services.AddHttpClient<AuthService>(c =>
        {
            c.DefaultRequestHeaders.UserAgent.ParseAdd(
                "Mozilla/5.0 (Linux; Android 10) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/124.0 Mobile Safari/537.36");
        });
        // The singleton resolves the typed AuthService client once at startup, so that one
        // instance and its HttpClient are kept for the app's whole lifetime.
        builder.Services.AddSingleton<IAuthService>(sp => sp.GetRequiredService<AuthService>());

        // Profil du membre connecté
        builder.Services.AddHttpClient<ProfileService>(c =>
        {
            c.DefaultRequestHeaders.UserAgent.ParseAdd(
                "Mozilla/5.0 (Linux; Android 10) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/124.0 Mobile Safari/537.36");
        });
        // Scoped, so each scope gets a fresh typed ProfileService with a client from the factory;
        // resolved from the root provider, it behaves as one instance.
        builder.Services.AddScoped<IProfileService>(sp => sp.GetRequiredService<ProfileService>());

        // Données dynamiques de l'Accueil (ne pas mettre en cache — toujours à jour)
        builder.Services.AddHttpClient<HomeService>(c =>
        {
            c.DefaultRequestHeaders.UserAgent.ParseAdd(
                "Mozilla/5.0 (Linux; Android 10) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/124.0 Mobile Safari/537.36");
        });
        builder.Services.AddScoped<IHomeService>(sp => sp.GetRequiredService<HomeService>());

        // Données dynamiques de la page Communauté (ne pas mettre en cache — toujours à jour)
        builder.Services.AddHttpClient<CommunityService>(c =>
        {
            c.DefaultRequestHeaders.UserAgent.ParseAdd(
                "Mozilla/5.0 (Linux; Android 10) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/124.0 Mobile Safari/537.36");
        });
        builder.Services.AddScoped<ICommunityService>(sp => sp.GetRequiredService<CommunityService>());

        var dbPath = Path.Combine(FileSystem.AppDataDirectory, "beldavia.db");
        // Both the context and its options are scoped; the migration below needs its own scope to
        // resolve the context outside a page.
        builder.Services.AddDbContext<LocalDbContext>(options =>
            options.UseSqlite($"Data Source={dbPath}"), ServiceLifetime.Scoped, ServiceLifetime.Scoped);

        // Service Bible local — enregistré AVANT le sync pour maximiser les chances de résolution DI
        builder.Services.AddScoped<IBibleService, BibleService>();

        // Client HTTP nommé pour le téléchargement de la Bible
        // Timeout=30 s par requête HTTP (pas par téléchargement complet)
        builder.Services.AddHttpClient("bible", client =>
        {
            client.DefaultRequestHeaders.UserAgent.ParseAdd(
                "Mozilla/5.0 (Linux; Android 10) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/124.0 Mobile Safari/537.36");
            // This limit applies per request, so a download made of many requests can run well
            // past 30 seconds in total.
            client.Timeout = TimeSpan.FromSeconds(30);
        });

        // Service de synchronisation Bible
        builder.Services.AddScoped(sp => new BibleSyncService(
            sp.GetRequiredService<LocalDbContext>(),
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("bible")));

        // Service des thèmes de réflexion — chargement dynamique depuis l'API
        builder.Services.AddHttpClient<ThemesService>(c =>
        {
            c.DefaultRequestHeaders.UserAgent.ParseAdd(
                "Mozilla/5.0 (Linux; Android 10) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/124.0 Mobile Safari/537.36");
        });
        builder.Services.AddScoped<IThemesService>(sp => sp.GetRequiredService<ThemesService>());

        // Service de notifications locales et FCM push
        builder.Services.AddSingleton<INotificationService, NotificationService>();

        // Handler mappings must be set before Build, while the handlers are still being
        // configured.
#if ANDROID
        WebViewSetup.ConfigureHandler();
#endif

        var app = builder.Build();

        // Appliquer les migrations en attente au démarrage
        using var scope = app.Services.CreateScope();
        var dbCtx = scope.ServiceProvider.GetRequiredService<LocalDbContext>();
        // This runs synchronously at startup, before the first page exists; an exception here
        // stops the app from launching.
        dbCtx.MigrateSchema();

        return app;
    }
}
