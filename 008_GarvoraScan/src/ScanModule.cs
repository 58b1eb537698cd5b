namespace Garvora.Scan;

/// <summary>
/// The camera half of the scan engine: the camera as an <see cref="IScanSource"/>, the per-frame logic
/// (presence-keyed dedup, single emit per session, continuous and multi-code modes), and the ZXing frame
/// decoder. A missed frame costs one frame.
/// <para/>
/// Depends on no UI toolkit (ZXing.Net is frame decode only) — the host renders its own scanning page.
/// Push delivery is the only delivery.
/// </summary>
public static class ScanModule
{
    /// <summary>Stable module name. The camera half lives in the same assembly and shares the name.</summary>
    public const string Name = "Garvora.Scan";
}
