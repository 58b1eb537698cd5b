using System.Text.Json.Nodes;
using Garvora.Core.Config;
using Garvora.Core.Telemetry;
using Garvora.Tests.Support;

namespace Garvora.Tests.Core;

public sealed class ErrorTelemetryTests
{
    private static ErrorTelemetry Telemetry(HttpClient http) => new(
        new ErrorTelemetryOptions
        {
            Product = "pos",
            Version = "1.9.0",
            Platform = "windows",
            Brand = () => Brands.Default,
        },
        new HttpTelemetryTransport(http),
        delay: (_, _) => Task.CompletedTask);

    [Fact]
    public async Task A_captured_error_is_scrubbed_and_posted_to_the_brands_telemetry_endpoint()
    {
        await using var standIn = await StandIn.StartAsync();
        using var http = standIn.Http();
        var telemetry = Telemetry(http);

        Exception thrown;
        try { throw new InvalidOperationException("card for ann.lee@example.com declined"); }
        catch (Exception e) { thrown = e; }
        Assert.NotNull(telemetry.Capture(thrown, tags: new Dictionary<string, string> { ["token"] = "abc", ["where"] = "pay" }));

        var post = await standIn.NextAsync(c => c.Method == "POST");
        Assert.Equal(("/telemetry/errors", 1), (post.Path, (int?)JsonNode.Parse(post.Reply)?["accepted"]));
        var batch = JsonNode.Parse(post.Body)!;
        Assert.Equal("garvora-win/1", (string?)batch["sdk"]);
        var ev = batch["events"]![0]!;
        Assert.Equal("win-pos", (string?)ev["app"]);
        Assert.Equal(Brands.Default.Domain, (string?)ev["brand"]);
        Assert.Equal("System.InvalidOperationException", (string?)ev["error"]!["name"]);
        Assert.Equal("card for a***@example.com declined", (string?)ev["error"]!["message"]);
        Assert.StartsWith("at Garvora.Tests.Core.ErrorTelemetryTests", (string?)ev["error"]!["stack"]);
        Assert.Equal("[redacted]", (string?)ev["tags"]!["token"]);
        Assert.Equal(16, ((string?)ev["fp"])!.Length);
    }

    [Fact]
    public async Task Repeats_of_one_fault_are_dropped_in_the_dedup_window_and_noise_statuses_never_count()
    {
        await using var standIn = await StandIn.StartAsync();
        await standIn.StopAsync();
        using var http = standIn.Http();
        var telemetry = Telemetry(http);

        var first = telemetry.CaptureHttp("GET", "https://api.example/orders/123?x=1", 500);
        Assert.NotNull(first);
        Assert.Equal("https://api.example/orders/:id", first.Http!.Url);
        // The same endpoint with another id is the same fault.
        Assert.Null(telemetry.CaptureHttp("GET", "https://api.example/orders/456", 500));
        // Another status is another fault.
        Assert.NotNull(telemetry.CaptureHttp("GET", "https://api.example/orders/456", 502));
        Assert.Null(telemetry.CaptureHttp("GET", "https://api.example/menu", 401));
    }
}
