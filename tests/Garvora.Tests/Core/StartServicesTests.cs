using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Garvora.Backend;
using Garvora.Core.Config;
using Garvora.Core.Telemetry;
using Garvora.Core.Update;

namespace Garvora.Tests.Core;

/// <summary>What the start runs beside the modes: error telemetry and the self-update channel,
/// against the backend stand-in (its telemetry intake and the brand's CDN folder).</summary>
public sealed class StartServicesTests
{
    private readonly string _root = Directory.CreateTempSubdirectory("garvora-start-").FullName;

    [Fact]
    public async Task A_fatal_error_is_kept_in_the_pending_folder_and_delivered_to_the_stand_in()
    {
        var (backend, url) = await BackendHost.StartAsync();
        await using var _ = backend;
        using var http = new HttpClient();
        var telemetry = new ErrorTelemetry(new ErrorTelemetryOptions
        {
            Product = "app", Version = "1.0.0", Platform = "windows",
            PendingDirectory = Path.Combine(_root, "telemetry"),
            Brand = () => Brands.Default with { ApiBase = url.ToString().TrimEnd('/') },
        }, new HttpTelemetryTransport(http));

        telemetry.CaptureFatal(new InvalidOperationException("drawer jammed"), "dotnet.unhandled");

        Assert.Equal(0, telemetry.Pending);
        Assert.DoesNotContain(Directory.EnumerateFiles(Path.Combine(_root, "telemetry"), "*", SearchOption.AllDirectories),
            f => !f.EndsWith("state.json", StringComparison.Ordinal));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task An_update_in_the_manifest_is_downloaded_verified_and_started_and_a_corrupt_one_refused(bool intact)
    {
        var platform = OperatingSystem.IsWindows() ? "windows" : "linux";
        var arch = CdnReleases.Arch(OperatingSystem.IsWindows() ? CdnPlatform.Windows : CdnPlatform.Linux, RuntimeInformation.OSArchitecture)!;
        var installer = "garvora-setup-2.1.0.bin"u8.ToArray();
        var folder = Directory.CreateDirectory(Path.Combine(_root, "cdn", platform, "app")).FullName;
        await File.WriteAllBytesAsync(Path.Combine(folder, "setup-2.1.0.bin"), intact ? installer : [.. installer, 0]);
        await File.WriteAllTextAsync(Path.Combine(folder, "latest.json"), new JsonObject
        {
            ["version"] = "2.1.0",
            [platform == "windows" ? "installers" : "packages"] = new JsonObject
            {
                [arch] = new JsonObject
                {
                    ["url"] = $"https://cdn.garvora-com.example/{platform}/app/setup-2.1.0.bin",
                    ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(installer)),
                },
            },
        }.ToJsonString());
        var (backend, url) = await BackendHost.StartAsync(Path.Combine(_root, "cdn"));
        await using var _ = backend;
        using var http = new HttpClient(new ToStandIn(url));
        var started = new List<string>();
        var update = new UpdateController(new CdnUpdateChannel(http, () => Brands.Default.CdnBase, "app",
            Path.Combine(_root, "downloads"), path => { started.Add(path); return true; }), "2.0.3");
        var closing = false;
        update.CloseRequested += () => closing = true;

        await update.CheckNowAsync(free: true);
        Assert.Equal(new UpdateState(UpdateStage.Offered, "2.1.0"), update.State);
        await update.InstallAsync(() => true);

        if (intact)
        {
            Assert.True(closing);
            Assert.Equal(installer, await File.ReadAllBytesAsync(Assert.Single(started)));
        }
        else
        {
            Assert.Equal(new UpdateState(UpdateStage.Failed, "2.1.0", Failure: UpdateFailure.Checksum), update.State);
            Assert.Empty(started);
            Assert.False(closing);
        }
    }

    /// <summary>Sends the brand's CDN host to the stand-in, as the machine's network would send it to the CDN.</summary>
    private sealed class ToStandIn(Uri backend) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = backend.Scheme, Host = backend.Host, Port = backend.Port }.Uri;
            return base.SendAsync(request, ct);
        }
    }
}
