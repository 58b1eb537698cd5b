/*
 * Defines a computed route result and a closed set of cash-on-delivery outcomes that a courier can
 * face at a stop.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Garvora.Delivery.Models;

public sealed record RouteResult(
    IReadOnlyList<LatLng> Coordinates,
    double DistanceKm,
    int DurationMin,
    int Stops,
    IReadOnlyList<int>? OptimizedStopOrder = null);

/// <summary>
/// What the courier must collect at the stop.
/// </summary>
public abstract record CodCollection
{
    /// <summary>
    /// The private constructor means only the three nested records can derive from this type, so
    /// they are its only subtypes.
    /// </summary>
    private CodCollection() { }

    public sealed record Collect(double Amount) : CodCollection;
    public sealed record Nothing(bool Paid) : CodCollection;
    public sealed record AskCashier(string Reason) : CodCollection;
}
