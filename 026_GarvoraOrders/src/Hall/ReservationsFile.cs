/*
 * Models the whole stored reservations document: a version number, an optional update stamp, and a
 * two-level string-keyed map of Reservation records.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Garvora.Core.Json;

namespace Garvora.Orders.Hall;

/// <summary>
/// The stored shape of the reservations file, grouping reservations by location.
/// </summary>
public sealed record ReservationsFile : WireModel
{
    private int _version;
    private string? _updatedAt;
    /// <summary>
    /// The outer keys lead to inner dictionaries of Reservation by string key. A `with` copy shares
    /// these same dictionary objects, so edits made through the copy reach the original.
    /// </summary>
    private Dictionary<string, Dictionary<string, Reservation>> _locations;

    [JsonPropertyName("version")]
    public int Version { get => _version; set => _version = value; }

    [JsonPropertyName("updatedAt")]
    public string? UpdatedAt { get => _updatedAt; set => _updatedAt = value; }

    [JsonPropertyName("locations")]
    public Dictionary<string, Dictionary<string, Reservation>> Locations
    {
        get => _locations;
        set => _locations = value;
    }

    private ReservationsFile(ReservationsFile original) : base(original)
    {
        _version = original._version;
        _updatedAt = original._updatedAt;
        _locations = original._locations;
    }

    public ReservationsFile()
    {
        // A new file starts at version 1 with an empty map, so callers can add entries without a
        // null check unless the JSON sets locations to null.
        _version = 1;
        _locations = new();
    }
}
