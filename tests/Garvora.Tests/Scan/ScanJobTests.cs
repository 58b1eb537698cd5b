/*
 * Runs the scan engine end to end, the way the hosts wire it together: wedge keys through
 * HidScanSession, drawn frames through CameraScanPipeline into ScanHub, raw text through Classify,
 * and a keyed scan through ScannerCheck. Holds the shared marking sample and its separator and
 * crypto constants, together with the ClassifyHid and Type helpers used by the other scan tests.
 */
using Garvora.Scan;
using Garvora.Scan.Camera;
using Garvora.Scan.Classify;
using Garvora.Scan.Hid;
using Garvora.Scan.Wizard;
using ZXing;
using ZXing.Common;

namespace Garvora.Tests.Scan;

/// <summary>One test a job of the scan engine, through the classes as the hosts join them.</summary>
public class ScanJobTests
{
    /// <summary>
    /// ASCII group separator (29), the character that ends variable-length GS1 fields.
    /// </summary>
    internal const char Gs = '\u001D';
    internal const string Crypto44 = "AbCdEfGhIjKlMnOpQrStUvWxYz0123456789+/=abcde";
    /// <summary>
    /// A marking code in GS1 layout: AI 01 GTIN, AI 21 serial, GS, AI 91 key, GS, AI 92 crypto.
    /// </summary>
    internal static readonly string Marking =
        "0104006381333931" + "21" + "sN8Tq2bX4Lp0Z" + Gs + "91EE06" + Gs + "92" + Crypto44;

    /// <summary>
    /// Classifies text as if it came from a keyboard wedge at time 0, which switches on the
    /// Hid-only rules such as layout fixing and separator restoration.
    /// </summary>
    internal static ScanClass ClassifyHid(string raw) => new ScanEvent(raw, null, ScanSource.Hid, 0).Classify();

    [Fact]
    public void Raw_scanner_input_is_classified_as_gtin_weight_marking_and_qr_label()
    {
        // The AIM prefix "]E0" sets the Ean13 symbology and is stripped together with the trailing
        // CR/LF, and the 13 digits are padded to a 14-digit GTIN with a leading zero.
        var gtin = ClassifyHid("]E04006381333931\r\n");
        Assert.Equal((ScanKind.Ean, "04006381333931", "ean13", ScanSymbology.Ean13), (gtin.Kind, gtin.Gtin, gtin.Format, gtin.Symbology));

        var weight = ClassifyHid("2212345012503");
        Assert.Equal((ScanKind.Weight, "22", "12345", (int?)1250), (weight.Kind, weight.Prefix, weight.Plu, weight.Grams));

        var km = ClassifyHid(Marking);
        Assert.Equal(ScanKind.Marking, km.Kind);
        Assert.Equal(("04006381333931", "sN8Tq2bX4Lp0Z", "EE06", Crypto44, "full"), (km.Gtin, km.Serial, km.CryptoKey, km.Crypto, km.MarkingFormat));
        Assert.Null(km.Incomplete);

        var qr = ClassifyHid("]Q1TSDS:st-7");
        Assert.Equal((ScanKind.Session, "st-7", ScanSymbology.Qr), (qr.Kind, qr.SessionId, qr.Symbology));
    }

    /// <summary>
    /// Sends each key of the text gapMs apart starting at start, then a Return one more gap later,
    /// and returns every step; the last step carries any scan.
    /// </summary>
    internal static List<HidSessionStep> Type(HidScanSession session, string text, long start, long gapMs)
    {
        var steps = new List<HidSessionStep>();
        var at = start;
        foreach (var key in VirtualKeyMap.FromText(text)) { steps.Add(session.OnKey(key, at)); at += gapMs; }
        steps.Add(session.OnKey(VirtualKeyMap.FromVirtualKey(VirtualKeyMap.VkReturn, false, false, false)!, at));
        return steps;
    }

    [Fact]
    public void Keyboard_wedge_burst_is_a_scan_and_slow_typing_is_not()
    {
        var session = new HidScanSession(new HidScanConfig());

        // Thirteen keys 8 ms apart span 12 × 8 = 96 ms. A burst that fast is a scan and its keys
        // are handled; at 180 ms gaps every key is passed on to the UI.
        var burst = Type(session, "4006381333931", 1000, 8);
        Assert.Equal(new HidScan("4006381333931", new HidTiming(12 * 8, 8, 13), Manual: false), burst[^1].Scan);
        Assert.True(burst[^1].Handled);

        var typed = Type(session, "4006381333931", 5000, 180);
        Assert.All(typed, s => Assert.Equal(HidSessionStep.Pass, s));
    }

    [Fact]
    public void A_drawn_qr_frame_is_decoded_and_published_through_the_hub()
    {
        // The writer produces BGRA pixels, which are converted to luminance before the pipeline
        // can read them.
        var pixels = new BarcodeWriterPixelData
        {
            Format = BarcodeFormat.QR_CODE,
            Options = new EncodingOptions { Width = 240, Height = 240, Margin = 4 },
        }.Write("TSDC:WH1:A-01");
        var hub = new ScanHub();
        var got = new List<ScanEvent>();
        hub.Subscribe(got.Add);
        // The pipeline's DeviceId is copied onto the events it publishes through the hub.
        var camera = new CameraScanPipeline(mode: CameraScanMode.Continuous) { DeviceId = "tsd-3" };
        hub.Attach(camera);

        var luminance = Luminance.FromBgra32(pixels.Pixels, pixels.Width, pixels.Height);
        var output = camera.Process(luminance, pixels.Width, pixels.Height);

        var e = Assert.Single(got);
        Assert.Equal(("TSDC:WH1:A-01", ScanSymbology.Qr, ScanSource.Camera, "tsd-3"), (e.Raw, e.Symbology, e.Source, e.DeviceId));
        Assert.Equal(OverlayState.Emitted, Assert.Single(output.Overlay).State);
        var cell = e.Classify();
        Assert.Equal((ScanKind.Cell, "WH1", "A-01"), (cell.Kind, cell.WhId, cell.CellCode));
    }

    [Fact]
    public void Self_test_passes_a_fast_marking_scan_with_group_separators()
    {
        // The full marking is typed 4 ms apart, so the separators travel as key chords and the raw
        // text keeps them, which is what makes the report show GsOk.
        var session = new HidScanSession(new HidScanConfig());
        var keys = VirtualKeyMap.FromText(Marking).ToList();
        var at = 0L;
        HidSessionStep? last = null;
        foreach (var k in keys) last = session.OnKey(k, at += 4);
        last = session.OnKey(new HidKey("Enter"), at + 4);
        var scan = last.Scan!;
        // The session's timing is attached so ScannerCheck can judge speed; without it no SpeedOk
        // item could be produced.
        var e = new ScanEvent(scan.Raw, null, ScanSource.Hid, 0) { Via = "hid", HidTiming = scan.Timing };

        var report = ScannerCheck.Evaluate(e);

        Assert.True(report.Passed);
        Assert.Equal([CheckKind.Source, CheckKind.GsOk, CheckKind.SpeedOk], report.Items.Select(i => i.Kind));
        Assert.False(report.NeedsGsSetup);
    }
}
