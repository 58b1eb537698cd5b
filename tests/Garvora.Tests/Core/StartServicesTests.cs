using System.Text.Json.Nodes;
using Garvora.Core.Config;
using Garvora.Core.Telemetry;
using Garvora.Core.Update;
using Garvora.Tests.Support;

namespace Garvora.Tests.Core;

/// <summary>What the start runs beside the modes: error telemetry and the self-update channel,
/// against the backend stand-in (its telemetry intake and the brand's CDN folder, <see cref="StandIn"/>).</summary>
public sealed class StartServicesTests
{
    private readonly string _root = Directory.CreateTempSubdirectory("garvora-start-").FullName;

    [Fact]
    public async Task A_fatal_error_is_kept_in_the_pending_folder_and_delivered_to_the_stand_in()
    {
        await using var standIn = await StandIn.StartAsync();
        using var http = standIn.Http();
        var telemetry = new ErrorTelemetry(new ErrorTelemetryOptions
        {
            Product = "app", Version = "1.0.0", Platform = "windows",
            PendingDirectory = Path.Combine(_root, "telemetry"), Brand = () => Brands.Default,
        }, new HttpTelemetryTransport(http));

        telemetry.CaptureFatal(new InvalidOperationException("drawer jammed"), "dotnet.unhandled");

        Assert.Equal(0, telemetry.Pending);
        var post = Assert.Single(standIn.Calls, c => c.Method == "POST");
        Assert.Equal(("/telemetry/errors", 1), (post.Path, (int?)JsonNode.Parse(post.Reply)?["accepted"]));
        Assert.Contains("drawer jammed", post.Body);
        Assert.DoesNotContain(Directory.EnumerateFiles(Path.Combine(_root, "telemetry"), "*", SearchOption.AllDirectories),
            f => !f.EndsWith("state.json", StringComparison.Ordinal));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task An_update_in_the_manifest_is_downloaded_verified_and_started_and_a_corrupt_one_refused(bool intact)
    {
        var installer = "garvora-setup-2.1.0.bin"u8.ToArray();
        await using var standIn = await StandIn.StartAsync();
        await standIn.PublishAsync("app", "2.1.0", installer, intact);
        using var http = standIn.Http();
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
}
