namespace Garvora.Core.Update;

/// <summary>Desktop platform the update CDN serves. Kept Garvora-owned so the shared update
/// core does not leak the desktop shell's runtime platform type; running under emulation
/// reports the architecture the manifest is addressed by.</summary>
public enum CdnPlatform
{
    /// <summary>
    /// Manifest addressing uses this, not the runtime's own platform type.
    /// </summary>
    Windows,
    Linux,
}
