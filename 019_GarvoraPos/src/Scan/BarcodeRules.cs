namespace Garvora.Pos.Scan;

/// <summary>Why a decoded barcode cannot sell as-is.</summary>
public enum InvalidReason {
    /// <summary>The scanner sent a string that is not a barcode at all.</summary>
    Undecodable,
    /// <summary>The weighed item reads zero weight.</summary>
    ZeroWeight,
}

/// <summary>What the tap did; the host renders one per outcome.</summary>
public enum ScanTone {
    /// <summary>
    /// Exactly one tone per outcome for the host to render.
    /// </summary>
    Ok,
    Error,
}
