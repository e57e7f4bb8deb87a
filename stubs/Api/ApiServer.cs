// Stand-in for the MelviNex servers: starts the minimal-API app on a free loopback port.
namespace MelviNex.Api;

public sealed class ApiServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    public string Url { get; }

    private ApiServer(WebApplication app, string url) { _app = app; Url = url; }

    public static async Task<ApiServer> StartAsync()
    {
        var app = Create([], "http://127.0.0.1:0", embedded: true);
        await app.StartAsync();
        return new ApiServer(app, app.Urls.First().TrimEnd('/'));
    }

    public static WebApplication Create(string[] args, string defaultUrl, bool embedded = false)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        if (embedded) builder.Logging.ClearProviders();
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping);
        if (embedded || string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls(defaultUrl);
        var app = builder.Build();
        Routes.Map(app);
        return app;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
