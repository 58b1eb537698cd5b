/*
 * Exercises the keyboard-wedge session and the scan hub. HidScanSession receives timestamped keys,
 * decides whether they belong to a fast scanner burst or to the UI, builds the raw text and
 * returns a step with Handled and an optional scan. ScanHub stamps events with its device id and
 * clock, gives each to the newest claimer or else raises Unclaimed, notifies subscribers, drops
 * same-source repeats within a window, and forwards events from attached camera pipelines.
 */
using Garvora.Scan;
using Garvora.Scan.Classify;
using Garvora.Scan.Hid;
using static Garvora.Tests.Scan.ScanJobTests;

namespace Garvora.Tests.Scan;

/// <summary>The keyboard-wedge and dispatch rules the scan jobs rest on.</summary>
public class HidAndHubRuleTests
{
    /// <summary>
    /// The helper builds a key with only its name and the Ctrl flag; the second argument is always
    /// null here.
    /// </summary>
    private static HidKey Key(string k, bool ctrl = false) => new(k, null, ctrl);

    [Fact]
    public void A_slow_group_separator_chord_inside_a_burst_is_kept()
    {
        // Sixteen digits arrive 5 ms apart. F8 comes 300 ms later and is still handled as a
        // group-separator chord because a burst is already running, so the Enter that ends the
        // scan yields the raw text with GS between the two parts.
        var session = new HidScanSession(new HidScanConfig());
        long at = 0;
        foreach (var c in "0104006381333931") session.OnKey(Key(c.ToString()), at += 5);
        Assert.True(session.OnKey(Key("F8"), at += 300).Handled);
        foreach (var c in "21ABC") session.OnKey(Key(c.ToString()), at += 5);

        Assert.Equal("0104006381333931" + Gs + "21ABC", session.OnKey(Key("Enter"), at + 5).Scan?.Raw);
    }

    [Fact]
    public void Keys_outside_a_burst_belong_to_the_ui()
    {
        var session = new HidScanSession(new HidScanConfig());
        Assert.Equal(HidSessionStep.Pass, session.OnKey(Key("Enter"), 0));
        Assert.Equal(HidSessionStep.Pass, session.OnKey(Key("F8"), 1));
        Assert.Equal(HidSessionStep.Pass, session.OnKey(Key("ArrowLeft"), 2));

        session.OnKey(Key("1"), 10);
        session.OnKey(Key("2"), 11);
        Assert.Equal(HidSessionStep.Pass, session.OnKey(Key("F8"), 12));     // a GS chord needs a burst of 3 first
        session.OnKey(Key("3"), 13);
        Assert.Equal(HidSessionStep.Pass, session.OnKey(Key("Shift"), 14));
        session.OnKey(Key("4"), 15);
        Assert.Null(session.OnKey(Key("Enter"), 16).Scan);                    // shorter than MinLength
    }

    [Fact]
    public void Capture_swallows_keys_and_takes_a_slow_entry_as_manual()
    {
        // With Capture on, every key is swallowed even at 400 ms gaps. "A-01" spans 0 to 1200 ms
        // over 4 characters, and because it is slow it is returned as a manual scan.
        var session = new HidScanSession(new HidScanConfig()) { Capture = true };
        var steps = Type(session, "A-01", 0, 400);
        Assert.All(steps, s => Assert.True(s.Handled));
        Assert.Equal(new HidScan("A-01", new HidTiming(1200, 400, 4), Manual: true), steps[^1].Scan);
    }

    [Fact]
    public void Idle_flush_emits_only_a_fast_burst_once_the_gap_has_passed()
    {
        // Thirteen digits arrive 3 ms apart, the last at 36. A flush at 135 is one millisecond
        // short of the 100 ms idle gap; at 136 it emits and empties the buffer.
        var session = new HidScanSession(new HidScanConfig { IdleFlushMs = 100 });
        foreach (var (c, i) in "4006381333931".Select((c, i) => (c, i))) session.OnKey(Key(c.ToString()), i * 3);
        Assert.Null(session.FlushIfIdle(36 + 99));
        Assert.Equal("4006381333931", session.FlushIfIdle(36 + 100)?.Raw);
        Assert.Equal(0, session.Pending);

        // With the default config, idle flush never fires, even after ten seconds, and the key
        // stays pending.
        var off = new HidScanSession(new HidScanConfig());
        off.OnKey(Key("7"), 0);
        Assert.Null(off.FlushIfIdle(10_000));
        Assert.Equal(1, off.Pending);
    }

    [Fact]
    public void Hub_gives_scans_to_the_newest_claim_and_the_rest_to_unclaimed()
    {
        // The fixed clock makes every event carry At 42.
        var hub = new ScanHub(deviceId: "st-1", clock: () => 42);
        var (first, second, unclaimed, seen) = (new List<string>(), new List<string>(), new List<string>(), new List<ScanEvent>());
        hub.Unclaimed += e => unclaimed.Add(e.Raw);
        hub.Subscribe(seen.Add);
        using var a = hub.Claim(e => first.Add(e.Raw));
        var b = hub.Claim(e => second.Add(e.Raw));

        // The newest claim (b) receives x1. Disposing b twice is harmless and hands scans back to
        // a, which receives x2. Once a is disposed, x3 has no claimer and goes to Unclaimed, while
        // subscribers see all three.
        hub.SubmitManual("x1");
        b.Dispose();
        b.Dispose();
        hub.SubmitManual("x2");
        a.Dispose();
        hub.SubmitManual("x3");

        Assert.Equal(["x2"], first);
        Assert.Equal(["x1"], second);
        Assert.Equal(["x3"], unclaimed);
        Assert.All(seen, e => Assert.Equal(("st-1", 42L, ScanSource.Manual), (e.DeviceId, e.At, e.Source)));
    }

    [Fact]
    public void Hub_drops_repeats_per_source_inside_the_window_but_never_manual_entry()
    {
        var hub = new ScanHub(dedupWindowMs: 500);
        ScanEvent At(ScanSource s, long t) => new("4006381333931", null, s, t);

        // With a 500 ms window, a second Hid read exactly 500 ms later is still a repeat. The
        // Camera read at the same moment passes because repeats are tracked per source, the Hid
        // read at 2001 is accepted, and manual entries are never deduplicated.
        Assert.True(hub.Publish(At(ScanSource.Hid, 1000)));
        Assert.False(hub.Publish(At(ScanSource.Hid, 1500)));
        Assert.True(hub.Publish(At(ScanSource.Camera, 1500)));
        Assert.True(hub.Publish(At(ScanSource.Hid, 2001)));
        Assert.True(hub.Publish(At(ScanSource.Manual, 2001)));
        Assert.True(hub.Publish(At(ScanSource.Manual, 2001)));
    }

    [Fact]
    public void A_detached_camera_no_longer_publishes_to_the_hub()
    {
        var hub = new ScanHub();
        var published = new List<string>();
        hub.Subscribe(e => published.Add(e.Raw));
        var camera = new Garvora.Scan.Camera.CameraScanPipeline(mode: Garvora.Scan.Camera.CameraScanMode.Continuous);
        var scanned = new List<string>();
        camera.Scanned += e => scanned.Add(e.Raw);
        // Detach undoes Attach: the pipeline keeps raising its own Scanned event, but the hub no
        // longer forwards it to subscribers.
        hub.Attach(camera);
        hub.Detach(camera);

        var (pixels, w, h) = CameraRuleTests.Draw(ZXing.BarcodeFormat.QR_CODE, "TSDT:t-9");
        camera.Process(pixels, w, h);

        Assert.Empty(published);
        Assert.Equal(["TSDT:t-9"], scanned);
    }
}
