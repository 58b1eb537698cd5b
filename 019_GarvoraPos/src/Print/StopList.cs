using Garvora.Orders.KitchenPaper;

namespace Garvora.Pos.Print;

/// <summary>One stopped item on the slip; Until and the categories are display strings.</summary>
public sealed record StopListItem(string Name, string? Category = null, string? Until = null, bool Everywhere = false);

/// <summary>The stop-list slip: the items at their time, with the details to draw.</summary>
public sealed record StopListData(string At, IReadOnlyList<StopListItem> Items, string Locale = "en")
{
    /// <summary>The venue name to set above the slip; null omits it.</summary>
    public string? LocationName { get; init; }

    /// <summary>The venue's TimeZone, already in At.</summary>
    public string? TimeZone { get; init; }

    /// <summary>The width overriding the station's own; null keeps it.</summary>
    public int? Width { get; init; }

    /// <summary>The codepage overriding the station's own; null keeps it.</summary>
    public string? Codepage { get; init; }

    /// <summary>The paper overlay; null draws the defaults.</summary>
    public KitchenPaperSettings? Paper { get; init; }
}
