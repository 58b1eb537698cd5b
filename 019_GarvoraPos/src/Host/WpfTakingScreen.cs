using Garvora.Orders.Hall;
using Garvora.Pos.Catalog;
namespace Garvora.Pos.Host;
public sealed partial record CategoryNavItems(bool RootLevel = false,
                                              bool ShowBack = false,
                                              IReadOnlyList<CdnCategory>? Children = null,
                                              int? AllInLevelCount = null)
{
    /// <summary>
    /// Never null, so callers can count or loop over the children without a null check; a missing
    /// Children list reads as empty.
    /// </summary>
    public IReadOnlyList<CdnCategory> Kids => Children ?? [];

    /// <summary>A back tile or child tiles to show.</summary>
    public bool HasAny => ShowBack || Kids.Count > 0;
}
/// <summary>
/// Queued is carried separately from Offline, so a nonzero queue can be shown while online.
/// </summary>
public sealed record OfflineIndicatorState(bool Offline, int Queued);
/// <summary>
/// Taking-screen variants. Pos enables the mode-specific pieces.
/// </summary>
public sealed record TakingScreenOptions
{
    /// <summary>
    /// Shared preset that turns on only scanning, line moving and order type; every other flag
    /// stays false. Derive variants with a with-expression, since init-only properties cannot be
    /// set on this shared instance.
    /// </summary>
    public static TakingScreenOptions Pos { get; } = new()
    {
        Scan = true,
        MoveLines = true,
        OrderType = true,
    };
    public bool Scan { get; init; }
    public bool MoveLines { get; init; }
    public bool RetryMenu { get; init; }
    public bool DiscardTicket { get; init; }
    public bool SearchAlwaysVisible { get; init; }
    public bool RestoreLine { get; init; }
    public bool LineNotes { get; init; }
    public bool OrderNotes { get; init; }
    public bool Guests { get; init; }
    public bool Courses { get; init; }
    public bool DishCard { get; init; }
    public bool OrderType { get; init; }
    public bool GuestAllergy { get; init; }
}
/// <summary>
/// Everything the "browse the product menu" body of the taking
/// screen computes up front, as a view-model. The category levels /
/// current parent come from <paramref name="Nav"/>;
/// <paramref name="Shown"/> holds the categories shown in the grid.
/// </summary>
public sealed record TakingMenuArea(
    CategoryTreeIndex Tree,
    CategoryNav Nav,
    string? ActiveId,
    bool SubtreeOn,
    bool ShowTrail,
    CategoryStripKind Strip,
    string? FlatCategoryId,
    IReadOnlyList<CdnCategory> Shown,
    CategoryNavItems Drill,
    bool ShowHeaders)
{
    /// <summary>True when the body has nothing to show.</summary>
    public bool IsEmpty => Shown.Count == 0 && !Drill.HasAny;
}
