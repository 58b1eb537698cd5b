namespace Garvora.Core.Update;

public enum UpdateDownloadResult
{
    /// <summary>
    /// Ok only after the body validated and staging completed.
    /// </summary>
    Ok,
    /// <summary>Transport failed or no complete body was received.</summary>
    Network,
    /// <summary>Complete body failed version/URL/SHA-256 validation.</summary>
    Checksum,
    /// <summary>Local staging could not create/write/sync/rename.</summary>
    Storage,
}
