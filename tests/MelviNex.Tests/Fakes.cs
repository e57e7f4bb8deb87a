using System.Net;
using MelviNex.Api;

namespace MelviNex.Tests;

/// <summary>
/// Answers every request with one status and body, and counts the requests.
/// </summary>
internal class FakeHandler(HttpStatusCode status, string body = "") : HttpMessageHandler
{
    public int Requests { get; private set; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests++;
        return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
    }
}

/// <summary>
/// One API stand-in for the in-process tests; the services read its URL once, so it is set
/// before any of them is used.
/// </summary>
internal static class Api
{
    private static readonly Lazy<Task<ApiServer>> Server = new(async () =>
    {
        var server = await ApiServer.StartAsync();
        Environment.SetEnvironmentVariable("MELVINEX_API_URL", server.Url);
        return server;
    });

    public static Task<ApiServer> StartAsync() => Server.Value;
}
