using Garvora.Core.Config;
using Garvora.Core.Update;
using Garvora.Tests.Support;

namespace Garvora.Tests.Core;

public sealed class UpdateControllerTests
{
    private readonly string _downloads = Directory.CreateTempSubdirectory("garvora-update-").FullName;

    /// <summary>The start's channel over the brand's CDN (the stand-in), <paramref name="published"/> on it; the clock is the test's.</summary>
    private async Task<(UpdateController Controller, Func<DateTimeOffset, DateTimeOffset> Set)> RigAsync(StandIn cdn, string published)
    {
        await cdn.PublishAsync("pos", published, "installer"u8.ToArray());
        var now = DateTimeOffset.Parse("2025-03-01T10:00:00Z");
        var channel = new CdnUpdateChannel(cdn.Http(), () => Brands.Default.CdnBase, "pos", _downloads, _ => true);
        var controller = new UpdateController(channel, "v1.9.0.0", now: () => now);
        return (controller, t => now = t);
    }

    [Fact]
    public async Task An_update_found_while_the_till_is_busy_waits_and_is_offered_once_it_is_free()
    {
        await using var cdn = await StandIn.StartAsync();
        var (update, set) = await RigAsync(cdn, "1.10.0");
        set(DateTimeOffset.Parse("2025-03-01T10:01:00Z")); // past the first-check delay

        await update.TickAsync(free: false);
        Assert.Equal("1.9.0", update.CurrentVersion);
        Assert.Equal(new UpdateState(UpdateStage.Waiting, "1.10.0"), update.State);
        Assert.Equal(UpdateRowStage.Available, update.Row.Stage);

        await update.TickAsync(free: true);
        Assert.Equal(UpdateStage.Offered, update.State.Stage);

        // The till got busy between the offer and the tap: the install waits, nothing is fetched.
        await update.InstallAsync(() => false);
        Assert.Equal(UpdateStage.Waiting, update.State.Stage);

        var closing = false;
        update.CloseRequested += () => closing = true;
        await update.InstallAsync(() => true);
        Assert.True(closing);
    }

    [Fact]
    public async Task Later_hides_the_offer_of_that_version_for_a_day()
    {
        await using var cdn = await StandIn.StartAsync();
        var (update, set) = await RigAsync(cdn, "2.0.0");
        set(DateTimeOffset.Parse("2025-03-01T10:01:00Z"));
        await update.TickAsync(free: true);
        Assert.Equal(UpdateStage.Offered, update.State.Stage);

        update.Later();
        update.Reconcile(free: true);
        Assert.Equal(UpdateState.None, update.State);

        set(DateTimeOffset.Parse("2025-03-02T10:02:00Z"));
        update.Reconcile(free: true);
        Assert.Equal(UpdateStage.Offered, update.State.Stage);
    }

    [Theory]
    [InlineData("1.10.0", "1.9.9", true)]   // numeric, not text order
    [InlineData("v2.0", "1.99.99.99", true)]
    [InlineData("1.2.0", "1.2", false)]     // the same version
    [InlineData("2.0.0-beta", "1.0", true)] // a tag after "-" does not count
    [InlineData("garbage", "1.0", false)]
    [InlineData("2.0", "dev", false)]
    public void Only_a_strictly_higher_version_is_newer(string candidate, string current, bool newer) =>
        Assert.Equal(newer, AppVersion.IsNewer(candidate, current));

    [Fact]
    public void A_manifest_keeps_only_https_installers_on_the_cdn_host_with_a_sha256()
    {
        var sha = new string('a', 64);
        var json = $$"""
            {"version":"1.4.0","installers":{
              "x64":{"url":"https://cdn.garvora-com.example/win/pos-1.4.0-x64.exe","sha256":"{{sha.ToUpperInvariant()}}","size":42},
              "arm64":{"url":"https://evil.example/pos.exe","sha256":"{{sha}}"},
              "x86":{"url":"http://cdn.garvora-com.example/pos.exe","sha256":"{{sha}}"} } }
            """;
        var release = CdnReleases.Parse(json, "https://cdn.garvora-com.example", CdnPlatform.Windows);

        Assert.NotNull(release);
        var only = Assert.Single(release.Assets);
        Assert.Equal("x64", only.Key);
        Assert.Equal(new CdnAsset("https://cdn.garvora-com.example/win/pos-1.4.0-x64.exe", sha, 42), only.Value);
        Assert.Null(CdnReleases.Parse("""{"version":"not.a.version","installers":{}}""", "https://cdn.garvora-com.example", CdnPlatform.Windows));
    }
}
