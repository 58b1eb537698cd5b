namespace Garvora.Core.Config;

/// <summary>Which vendor circuit a host account routes through: the Linux host's
/// own shipped circuit for the current vendor, or the build-time routing. The
/// other vendor's circuit is never an automatic fallback.</summary>
public enum BrandCircuit
{
    /// <summary>
    /// Neither circuit is an automatic fallback for the other.
    /// </summary>
    Aws,
    Yc,
}
