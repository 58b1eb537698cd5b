/*
 * Declares contour modes and the settings read for mode, sticky state and brand domain.
 */
namespace Garvora.Auth.Contour;

public enum ContourMode { Auto, ForceAws, ForceYc }

public interface IContourSettings
{
    ContourMode Mode { get; }
    StickyContour Sticky { get; }
    string? BrandDomain { get; }
}
