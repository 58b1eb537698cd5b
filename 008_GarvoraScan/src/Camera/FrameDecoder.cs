using Garvora.Scan.Classify;
using ZXing;
using ZXing.Common;
using ZXing.Multi;

namespace Garvora.Scan.Camera;

/// <summary>
/// The camera-frame decoder: luminance bytes in, decoded codes out. Owns the ZXing read of a frame
/// (QR / DataMatrix / 1D) — the <c>ZxingFormats</c> set and hints, the AIM handling, the DataMatrix fix.
/// </summary>
public sealed class FrameDecoder
{
    private readonly Dictionary<DecodeHintType, object> _hints;
    private readonly MultiFormatReader _reader = new();

    public FrameDecoder(IEnumerable<BarcodeFormat>? formats = null, bool tryHarder = true, bool tryInverted = false)
    {
        TryInverted = tryInverted;
        _hints = new Dictionary<DecodeHintType, object>
        {
            [DecodeHintType.POSSIBLE_FORMATS] = (formats ?? ZxingFormats.TsdFormats).ToList(),
            [DecodeHintType.ASSUME_GS1] = true,
        };
        if (tryHarder)
            _hints[DecodeHintType.TRY_HARDER] = true;

        // The reader keeps this dictionary, and multi decode passes the same hints again, so both
        // paths use one configuration.
        _reader.Hints = _hints;
    }

    /// <summary>When <c>true</c> and the frame has no code, the decoder retries on a luminance-inverted
    /// copy — dark-background labels (white-on-black) read as negatives. Off by default: it doubles the
    /// work on EVERY missed frame.
    /// </summary>
    public bool TryInverted { get; set; }

    /// <summary>
    /// Decode every readable code in the frame. The classifier re-validates downstream and is the trusted
    /// gate. Empty if nothing decoded or the input is degenerate.
    /// </summary>
    public IReadOnlyList<FrameCode> Decode(byte[] luminance, int width, int height, int stride = 0, bool multi = false)
    {
        ArgumentNullException.ThrowIfNull(luminance);
        // Luminance is one byte per pixel, so a packed row is exactly width bytes.
        if (stride <= 0) stride = width;
        if (width <= 0 || height <= 0 || luminance.Length < stride * (height - 1) + width)
            return [];

        // No crop: the aim rectangle can clip a code sliding past its edge; one full-frame decode is the
        // simplest read that behaves.
        var source = new PlanarYUVLuminanceSource(
            luminance, stride, height, 0, 0, width, height, false);

        var codes = DecodeSource(source, multi);
        if (codes.Count == 0 && TryInverted)
            codes = DecodeSource(new InvertedLuminanceSource(source), multi);
        return codes;
    }

    /// <summary>Decode one luminance source against the configured hints.</summary>
    private List<FrameCode> DecodeSource(LuminanceSource source, bool multi)
    {
        var binary = new BinaryBitmap(new HybridBinarizer(source));
        var results = new List<Result>();
        try
        {
            if (multi)
            {
                // A full-frame multi pass keeps counting HONEST — a frame with several codes must not
                // silently read just one of them.
                var batch = new GenericMultipleBarcodeReader(_reader).decodeMultiple(binary, _hints);
                // The multi reader can return null as well as an empty array; both add nothing.
                if (batch is not null) results.AddRange(batch);
            }
            else
            {
                var single = _reader.decodeWithState(binary);
                if (single is not null) results.Add(single);
            }
        }
        catch (ReaderException)
        {
            // NotFound / Checksum / Format: nothing decoded in this frame.
        }
        finally
        {
            // Reset runs on success and on failure, so state from one frame cannot carry into the
            // next decode with the same reader.
            _reader.reset();
        }

        var decoded = new List<FrameCode>(results.Count);
        foreach (var r in results)
        {
            var (raw, symbology) = ZxingFormats.FromResult(r);
            // Results with empty text after AIM stripping are dropped here, so empty raws never
            // reach the frame logic from this decoder.
            if (raw.Length == 0) continue;
            decoded.Add(new FrameCode(raw, symbology, BoxOf(r)));
        }
        return decoded;
    }

    /// <summary>Box from the result points ZXing hands back: the min/max bounding box; a degenerate
    /// horizontal line for 1D is padded so the aim check has something to measure against.</summary>
    private static FrameBox BoxOf(Result r)
    {
        var points = r.ResultPoints?.Where(p => p is not null).ToList() ?? [];
        // With no points the box is all zeros and degenerate; outside single mode it is never
        // checked against the aim box.
        if (points.Count == 0) return new FrameBox(0, 0, 0, 0);

        float left = points.Min(p => p.X), top = points.Min(p => p.Y);
        float right = points.Max(p => p.X), bottom = points.Max(p => p.Y);

        // 1D codes report just the start and end of the bar sequence. Pad the thin axis by
        // 10% of the long axis (minimum 4 px).
        if (bottom - top < 1)
        {
            float pad = Math.Max(4, (right - left) / 10);
            top -= pad;
            bottom += pad;
        }

        return new FrameBox(left, top, right, bottom);
    }
}
