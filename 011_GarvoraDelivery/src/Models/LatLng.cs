namespace Garvora.Delivery.Models;

/// A geographic coordinate as an immutable value type.
public readonly record struct LatLng(double Lat, double Lng);
