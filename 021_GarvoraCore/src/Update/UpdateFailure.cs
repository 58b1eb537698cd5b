namespace Garvora.Core.Update;

/// <summary>Why an install attempt failed. None means it did not fail.</summary>
public enum UpdateFailure
{
    /// <summary>
    /// Member zero, so an unset failure reads as None.
    /// </summary>
    None,
    Network,
    Checksum,
    Storage,
    Installer,
}
