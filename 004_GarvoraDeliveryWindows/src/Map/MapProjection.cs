using System.Windows;
using Garvora.Delivery.Models;

namespace Garvora.Delivery.Windows.Map;

/// <summary>
/// Web-Mercator tile math used by the native OpenStreetMap pane.
///
/// The pane draws tiles and markers on one pixel canvas whose geometry is
/// defined by a *world bitmap*: a virtual square image where mercator y runs
/// over [0, 1] vertically and mercator x over [0, 1] horizontally (wrapping),
/// each unit multiplied by the world size for the zoom level. A tile is just a
/// crop of that bitmap, so markers and tiles share the same
/// world-pixel -> viewport mapping and can never drift apart.
/// </summary>
public static class MapProjection
{
    /// <summary>OSM tiles are 256x256, un-doubled (high-DPI tiles are a
    /// different host's convention and not used by tile.openstreetmap.org).</summary>
    public const int TileSize = 256;

    /// <summary>The mercator latitude limit; beyond it the square becomes a
    /// strip.</summary>
    public const double MaxLat = 85.05112878;

    /// <summary>
    /// World-bitmap size in pixels at a given zoom level:
    /// <c>256 * 2^zoom</c>.
    /// </summary>
    public static double WorldSize(int zoom)
        => TileSize * Math.Pow(2, zoom);

    /// <summary>
    /// Project a WGS84 position to world-bitmap pixels. Latitude is clamped to
    /// +/-<see cref="MaxLat"/> (map view, not a geodesy lib).
    /// </summary>
    public static System.Windows.Point ToWorld(double lat, double lng, int zoom)
    {
        var world = WorldSize(zoom);
        // Latitude is clamped before the tangent so that y stays finite; at ±90° the log term
        // diverges. At MaxLat, y lands on 0 or on the world size.
        var clampedLat = Math.Clamp(lat, -MaxLat, MaxLat);
        var latRad = clampedLat * Math.PI / 180.0;
        // Longitude -180..180 maps linearly onto 0..world. At zoom 0, lng 0 gives x = 128.
        var x = (lng + 180.0) / 360.0 * world;
        // The mercator y runs top-down: lat 0 gives world/2, and north goes toward 0, which
        // matches WPF's downward y axis.
        var y = (1.0 - Math.Log(Math.Tan(latRad) + 1.0 / Math.Cos(latRad)) / Math.PI) / 2.0 * world;
        return new System.Windows.Point(x, y);
    }

    /// <summary>Inverse of <see cref="ToWorld"/>: world-bitmap pixel -> geodetic.</summary>
    public static (double Lat, double Lng) FromWorld(System.Windows.Point worldPx, int zoom)
    {
        var world = WorldSize(zoom);
        var lng = worldPx.X / world * 360.0 - 180.0;
        // This is the inverse of the log(tan + sec) term. n goes from π at the top edge down to -π
        // at the bottom, so atan(sinh(n)) recovers the latitude.
        var n = Math.PI - 2.0 * Math.PI * worldPx.Y / world;
        var lat = 180.0 / Math.PI * Math.Atan(Math.Sinh(n));
        // Keep x inside [-180, 180] to absorb float error at the wrap seam.
        lng = ((lng + 180.0) % 360.0 + 360.0) % 360.0 - 180.0;
        // Latitude is clamped again so that pixels above or below the world square still come back
        // as a latitude ToWorld accepts.
        return (Math.Clamp(lat, -MaxLat, MaxLat), lng);
    }

    /// <summary>
    /// Ground resolution in metres per world pixel at <paramref name="lat"/>
    /// (Web-Mercator shrinks toward the poles by the cosine of latitude).
    /// </summary>
    public static double MetersPerPixel(double lat, int zoom)
    {
        // This is the equatorial metres per pixel for a 256-pixel world at zoom 0. Each zoom step
        // halves it, so at zoom 10 on the equator it is about 152.9 m.
        const double MetersPerPixelZ0 = 156543.03392;
        return MetersPerPixelZ0
               * Math.Cos(Math.Clamp(lat, -MaxLat, MaxLat) * Math.PI / 180.0)
               / Math.Pow(2, zoom);
    }
}
