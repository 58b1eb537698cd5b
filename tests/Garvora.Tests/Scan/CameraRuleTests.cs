/*
 * Drives the camera side of the scan engine from synthetic frames, covering the per-frame aim,
 * repeat and collection rules, the decoder and the luminance conversion. CameraFrameLogic takes
 * decoded code boxes and a timestamp and decides what to emit and how to draw the overlay.
 * CameraScanPipeline adds decoding of a luminance buffer and hands emitted events to the callback
 * given to Start, or to a hub it is attached to. Frames are rendered with the ZXing writer as BGRA
 * pixels and turned into one byte per pixel with Luminance.FromBgra32 before decoding.
 */
using Garvora.Scan;
using Garvora.Scan.Camera;
using Garvora.Scan.Classify;
using ZXing;
using ZXing.Datamatrix;
using static Garvora.Tests.Scan.ScanJobTests;

namespace Garvora.Tests.Scan;

/// <summary>The per-frame rules and the decoder the camera job rests on.</summary>
public class CameraRuleTests
{
    /// <summary>
    /// In the 100×100 frames used below, Centre sits in the middle and lands inside the aim; Corner
    /// touches the edge and the Single test shows it reported as OutOfAim.
    /// </summary>
    private static readonly FrameBox Centre = new(45, 45, 55, 55), Corner = new(0, 0, 10, 10);
    /// <summary>
    /// Every synthetic code is tagged as QR, so only the raw text and the box change between cases.
    /// </summary>
    private static FrameCode Code(string raw, FrameBox box) => new(raw, ScanSymbology.Qr, box);

    [Fact]
    public void Single_mode_emits_once_inside_the_aim_and_again_only_after_absence()
    {
        // Trace with absenceMs 1000: at 100 the code is emitted. At 900 and 1900 it is still in
        // view, and each sighting only refreshes its last-seen time. At 1900 the gap since 900 is
        // exactly 1000, which is not enough. At 2901 the gap since 1900 is 1001, so the code
        // counts as new and is emitted again.
        var logic = new CameraFrameLogic(CameraScanMode.Single, absenceMs: 1000);

        var outside = logic.OnFrame(0, [Code("A", Corner)], 100, 100);
        Assert.Empty(outside.Emit);
        Assert.Equal(OverlayState.OutOfAim, outside.Overlay[0].State);

        Assert.Single(logic.OnFrame(100, [Code("A", Centre)], 100, 100).Emit);
        Assert.Empty(logic.OnFrame(900, [Code("A", Centre)], 100, 100).Emit);
        Assert.Empty(logic.OnFrame(1900, [Code("A", Centre)], 100, 100).Emit);
        Assert.Single(logic.OnFrame(2901, [Code("A", Centre)], 100, 100).Emit);
    }

    [Fact]
    public void Multi_mode_collects_peak_same_frame_copies_in_first_seen_order()
    {
        // Multi mode collects codes whatever their box. Frame 1 holds B once and A twice, frame 2
        // holds A three times, and each raw keeps its largest per-frame count (B 1, A 3) in the
        // order first seen. ConfirmAll hands the set over once and clears it.
        var logic = new CameraFrameLogic(CameraScanMode.Multi);
        logic.OnFrame(1, [Code("B", Corner), Code("A", Corner), Code("A", Centre)], 100, 100);
        var last = logic.OnFrame(2, [Code("A", Corner), Code("A", Centre), Code("A", Corner)], 100, 100);

        Assert.Empty(last.Emit);
        Assert.All(last.Overlay, o => Assert.Equal(OverlayState.Collected, o.State));
        Assert.Equal(["B", "A", "A", "A"], logic.ConfirmAll().Select(c => c.Raw));
        Assert.Empty(logic.ConfirmAll());
    }

    [Fact]
    public void Multi_mode_reads_every_code_of_a_frame_and_emits_them_on_confirm()
    {
        // Both drawings use the same writer options, so they share w and h, which is why the
        // right-hand size is discarded.
        var (left, w, h) = Draw(BarcodeFormat.QR_CODE, "TSDC:WH1:A-01");
        var (right, _, _) = Draw(BarcodeFormat.QR_CODE, "TSDC:WH1:A-02");
        var both = new byte[w * 2 * h];
        // Each row of the double-width buffer takes a left row at offset y·2w and a right row at
        // y·2w+w, placing the two QR codes side by side in a single frame.
        for (var y = 0; y < h; y++)
        {
            Array.Copy(left, y * w, both, y * 2 * w, w);
            Array.Copy(right, y * w, both, y * 2 * w + w, w);
        }
        var camera = new CameraScanPipeline(mode: CameraScanMode.Multi);
        var got = new List<ScanEvent>();
        camera.Start(got.Add);

        // In Multi mode, Process only reports what it collected, and nothing reaches the Start
        // callback until ConfirmAll, which returns the same events it emits.
        Assert.Equal(2, camera.Process(both, w * 2, h).Collected.Count);
        Assert.Empty(got);
        var confirmed = camera.ConfirmAll();

        // The events are sorted before comparing because the test does not fix the order in which
        // codes found in one frame come out.
        Assert.Equal(["TSDC:WH1:A-01", "TSDC:WH1:A-02"], confirmed.Select(e => e.Raw).Order());
        Assert.Equal(confirmed, got);
        Assert.All(got, e => Assert.Equal(2, e.FrameCount));
    }

    [Fact]
    public void Changing_mode_drops_sessions_but_setting_the_same_mode_keeps_them()
    {
        // Continuous mode emits on the first frame. Setting the same mode again keeps the session,
        // so the second frame is a repeat. Switching to Single and back drops the sessions, so the
        // third frame emits again, for two events in total.
        var (pixels, w, h) = Draw(BarcodeFormat.QR_CODE, "TSDT:t-1");
        var camera = new CameraScanPipeline(mode: CameraScanMode.Continuous);
        var got = new List<ScanEvent>();
        camera.Start(got.Add);

        camera.Process(pixels, w, h);
        camera.Mode = CameraScanMode.Continuous;
        camera.Process(pixels, w, h);
        camera.Mode = CameraScanMode.Single;
        camera.Mode = CameraScanMode.Continuous;
        camera.Process(pixels, w, h);

        Assert.Equal(2, got.Count);
    }

    [Fact]
    public void Gs1_datamatrix_keeps_its_separators_and_symbology()
    {
        // GS1Format makes the writer encode the marking as GS1 DataMatrix, so the decoder has to
        // report that symbology and return the group separators in the raw text.
        var writer = new BarcodeWriterPixelData
        {
            Format = BarcodeFormat.DATA_MATRIX,
            Options = new DatamatrixEncodingOptions { Width = 300, Height = 300, Margin = 4, GS1Format = true, CompactEncoding = true },
        };
        var drawn = writer.Write(Marking);

        var code = Assert.Single(new FrameDecoder().Decode(Luminance.FromBgra32(drawn.Pixels, drawn.Width, drawn.Height), drawn.Width, drawn.Height));

        Assert.Equal(ScanSymbology.Gs1DataMatrix, code.Symbology);
        var km = new ScanEvent(code.Raw, code.Symbology, ScanSource.Camera, 0).Classify();
        // GsRestored stays null because the separators came through intact and nothing had to be
        // rebuilt.
        Assert.Equal((ScanKind.Marking, Marking, (bool?)null), (km.Kind, km.Code, km.GsRestored));
    }

    [Fact]
    public void Inverted_labels_read_only_when_asked_and_short_frames_read_nothing()
    {
        var (pixels, w, h) = Draw(BarcodeFormat.QR_CODE, "TSDC:WH1:B-2");
        // Subtracting each byte from 255 gives a negative image: dark modules on a light field
        // become light on dark.
        var negative = pixels.Select(p => (byte)(255 - p)).ToArray();

        Assert.Empty(new FrameDecoder().Decode(negative, w, h));
        Assert.Equal("TSDC:WH1:B-2", Assert.Single(new FrameDecoder(tryInverted: true).Decode(negative, w, h)).Raw);
        // A buffer one byte short of w·h is not decoded; the decoder returns an empty result
        // instead of reading past the end.
        Assert.Empty(new FrameDecoder().Decode(pixels[..^1], w, h));
    }

    [Fact]
    public void Luminance_skips_row_padding_and_weighs_green_most()
    {
        // Two rows of two BGRA pixels, each row padded to a stride of 10 bytes; the 9s are padding
        // and must never show up in the output.
        byte[] bgra = [255, 0, 0, 255, 0, 255, 0, 255, 9, 9, /* padding */
                       0, 0, 255, 255, 255, 255, 255, 255, 9, 9];
        // Pure blue gives 28, pure green 149, pure red 76 and white 255, so green carries the most
        // weight and alpha is ignored.
        Assert.Equal([28, 149, 76, 255], Luminance.FromBgra32(bgra, 2, 2, stride: 10));
        // Three rows at stride 10 would need 30 bytes but only 20 exist, so the conversion returns
        // an empty array.
        Assert.Empty(Luminance.FromBgra32(bgra, 2, 3, stride: 10));
    }

    /// <summary>
    /// Shared with the hub tests: renders a 240×240 code with a margin of 4 and returns it already
    /// as luminance together with its size.
    /// </summary>
    internal static (byte[] Luminance, int W, int H) Draw(BarcodeFormat format, string text)
    {
        var d = new BarcodeWriterPixelData { Format = format, Options = new() { Width = 240, Height = 240, Margin = 4 } }.Write(text);
        return (Luminance.FromBgra32(d.Pixels, d.Width, d.Height), d.Width, d.Height);
    }
}
