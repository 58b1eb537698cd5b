/*
 * Defines immutable records for a screen zone and for an element that lists its allowed zones, its
 * default zone and optional settings.
 */
using System.Collections.Generic;

namespace Garvora.Pos.Catalog;

public sealed record PosScreenZone(string Id, string Kind, bool FullOrder);

public sealed record PosScreenElement(
    string Id,
    string Kind,
    IReadOnlyList<string> Zones,
    string DefaultZone,
    string? Flag = null,
    string? FlagOn = null,
    bool Required = false,
    string? Requires = null,
    bool Optional = false);
