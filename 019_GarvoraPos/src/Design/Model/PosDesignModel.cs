/*
 * Two immutable positional records hold the design data: zones, whose Rows map a key to a list of
 * strings, and elements, which refer to zones only by string in Zones and DefaultZone.
 */
using System.Collections.Generic;

namespace Garvora.Pos.Design.Model
{
    /// <summary>
    /// Area is the only optional parameter and defaults to "menu". Record equality compares the
    /// list and dictionary members by reference, not by content.
    /// </summary>
    public sealed record PosDesignZone(
        string Id,
        string Kind,
        string Order,
        IReadOnlyDictionary<string, IReadOnlyList<string>> Rows,
        string? Accepts,
        IReadOnlyList<string> Except,
        string? Window,
        string? Render,
        IReadOnlyList<string> Ops,
        int? MinVisible,
        string? List,
        string? Policy,
        int? Since,
        bool IsWindowZone,
        string Area = "menu");

    /// <summary>
    /// Choice defaults to null, so callers may leave it out.
    /// </summary>
    public sealed record PosDesignElement(
        string Id,
        string Kind,
        IReadOnlyList<string> Zones,
        string? DefaultZone,
        string? Row,
        string? Flag,
        string? FlagOn,
        string? FlagOff,
        string? Pin,
        bool Required,
        string? Requires,
        bool Optional,
        bool Money,
        string? Window,
        int? Since,
        bool IsWindowElement,
        PosElementChoice? Choice = null);
}
