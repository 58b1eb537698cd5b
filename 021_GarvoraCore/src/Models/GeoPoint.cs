namespace Garvora.Core.Models;

/// <summary>A point on the map, in degrees.</summary>
public sealed record GeoPoint(double Lat, double Lng);
