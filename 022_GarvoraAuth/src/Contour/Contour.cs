using Garvora.Core;
using Garvora.Core.Config;

namespace Garvora.Auth.Contour;

/// <summary>The persisted contour-pin slot.</summary>
public enum ContourMode
{
    /// <summary>No pin.</summary>
    Auto,

    /// <summary>Pin to AWS.</summary>
    ForceAws,

    /// <summary>Pin to YC.</summary>
    ForceYc,
}

/// <summary>
/// Mode is the pin; Sticky is a remembered contour that may be null.
/// </summary>
public interface IContourSettings
{
    ContourMode Mode { get; }
    /// <summary>
    /// Null when no contour has been remembered.
    /// </summary>
    StickyContour? Sticky { get; }
    string BrandDomain { get; }
}
