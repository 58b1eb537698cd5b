// Stand-in for the product's own HTTP backend, which can't be had here: a minimal API on 127.0.0.1
// that keeps its own state in memory. Each part adds the endpoints its jobs call, in a file of its own.
namespace Garvora.Backend;

public static class BackendHost
{
    /// <summary>Builds the stand-in; <paramref name="url"/> with port 0 takes a free loopback port;
    /// <paramref name="cdnFolder"/> holds the update CDN's files; <paramref name="s3"/> is the S3 endpoint of the menu canon
    /// (CanonEndpoints.cs).</summary>
    public static WebApplication Build(string url = "http://127.0.0.1:0", string? cdnFolder = null, Uri? s3 = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        app.UseWebSockets();
        app.MapChatEndpoints();
        app.MapMailEndpoints();
        app.MapTsdEndpoints();
        app.MapBridgeEndpoints();
        app.MapBridgeInstallEndpoints();
        app.MapSyncEndpoints();
        app.MapVoiceEndpoints(s3);
        app.MapAuthEndpoints(s3);
        app.MapBusinessEndpoints();
        var clock = new StaffClock();
        app.MapOrdersEndpoints(clock);
        app.MapOrdersMonitorEndpoints();
        app.MapPosMoneyEndpoints(s3);
        app.MapReceiptsMirrorEndpoints();
        app.MapPosCatalogEndpoints();
        app.MapPosServiceEndpoints(clock);
        app.MapShiftEndpoints(clock);
        app.MapPosHostEndpoints();
        app.MapTelemetryEndpoints(cdnFolder);
        app.MapBusinessTabsEndpoints();
        app.MapRemoteDiagEndpoints();
        app.MapTicketEndpoints();
        app.MapPaymentsEndpoints();
        app.MapKitchenEndpoints();
        app.MapServiceFeatureEndpoints();
        app.MapSchoolEndpoints();
        app.MapStaffIndexEndpoints(s3);
        app.MapAnalyticsSyncEndpoints();
        app.MapCourierEndpoints();
        app.MapPushEndpoints();
        app.MapCanonEndpoints(s3);
        return app;
    }

    /// <summary>Starts the stand-in and returns it with the base URL it listens on.</summary>
    public static async Task<(WebApplication App, Uri BaseUrl)> StartAsync(string? cdnFolder = null, Uri? s3 = null)
    {
        var app = Build(cdnFolder: cdnFolder, s3: s3);
        await app.StartAsync();
        return (app, new Uri(app.Urls.First().TrimEnd('/') + "/"));
    }

    public static Task Main(string[] args) =>
        Build(args.FirstOrDefault() ?? "http://127.0.0.1:5080", args.ElementAtOrDefault(1),
            args.ElementAtOrDefault(2) is { } s3 ? new Uri(s3) : null).RunAsync();
}
