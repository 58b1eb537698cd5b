using System.Globalization;
using Garvora.Orders;

namespace Garvora.Pos.Money;

/// <summary>The snapshot the cash-shift screen shows: the open shift, the shift being closed
/// (the close review + Z), its frozen X report (awaiting post-close confirmation), the shift whose report
/// is on screen, and the shift history. <see cref="CloseOffline"/> means the close was queued offline —
/// no report yet, but the local close still drives the drawer. <see cref="CloseXProvisional"/> means the
/// close's frozen X is only this-device groundwork, shown in <see cref="Report"/> for a preliminary
/// review (Provisional). <see cref="LocationId"/> is where the
/// register's cash is tracked ("" when the register has no location).</summary>
public sealed record CashShiftUiState
{
    /// <summary>True while the shift and its report are (re)loading.</summary>
    public bool Loading { get; init; }

    /// <summary>A shift action, report load, or close is in flight.</summary>
    public bool Busy { get; init; }

    /// <summary>The register's open shift, or <c>null</c> when none is open.</summary>
    public CashShiftRecord? Current { get; init; }

    /// <summary>An inline error to show above the content.</summary>
    public string? Error { get; init; }

    /// <summary>The frozen X report the close created, carried until the cashier confirms they collected
    /// the print — <c>null</c> outside that post-close confirmation.</summary>
    public CashReport? CloseXReport { get; init; }

    /// <summary>The close was queued offline: no report to confirm, but the drawer is closed and the close
    /// still syncs.</summary>
    public bool CloseOffline { get; init; }

    /// <summary>The post-close confirmation shows a PROVISIONAL X (paginated on this device for the
    /// close-review preview) rather than a server-confirmed one — Keep uploads it, Discard removes it.</summary>
    public bool CloseXProvisional { get; init; }

    /// <summary>The report currently on screen, or <c>null</c> while none is shown.</summary>
    public ReportView? Report { get; init; }

    /// <summary>Recent shifts, for the shift history overlay.</summary>
    public IReadOnlyList<CashShiftRecord> History { get; init; } = Array.Empty<CashShiftRecord>();

    /// <summary>The shift-history filter (period + cashier).</summary>
    public ShiftHistoryFilter HistoryFilter { get; init; } = new(ShiftHistoryPeriod.Recent, "");

    /// <summary>The cashiers that have logged a shift on this location — the history cashier filter's options.</summary>
    public IReadOnlyList<ShiftHistoryCashier> HistoryCashiers { get; init; } = Array.Empty<ShiftHistoryCashier>();

    /// <summary>The register's location id ("" when there is none).</summary>
    public string LocationId { get; init; } = "";

    /// <summary>The register's location display name ("" when there is none).</summary>
    public string LocationName { get; init; } = "";

    /// <summary>The register's ISO 4217 currency code (default <c>EUR</c>) — every
    /// counted / expected / discrepancy figure this screen shows is denominated in it.</summary>
    public string LocationCurrency { get; init; } = "EUR";

    /// <summary>The catalog locations the register can be assigned to — empty until loaded.</summary>
    public IReadOnlyList<Garvora.Core.Models.LocationInfo> LocationChoices { get; init; } = Array.Empty<Garvora.Core.Models.LocationInfo>();

    /// <summary>A Unix-millis stamp set each time a report was copied to the
    /// clipboard, so the screen flashes a "copied" toast.</summary>
    public long? CopyAtMs { get; init; }

    /// <summary>True while a shift is open on the register.</summary>
    public bool HasOpenShift => Current is { Status: "open" };

    /// <summary>
    /// The explicit parameterless constructor lets the screen start from default values and change
    /// them through init-only setters.
    /// </summary>
    public CashShiftUiState() { }
}

/// <summary>A cashier named on a shift record or report: the cloud user <c>Sub</c> id, plus the
/// display name (username) for the UI.</summary>
public sealed record CashierRef
{
    /// <summary>
    /// This parameterless constructor leaves Sub to an object initializer, where the required
    /// modifier forces callers to set it.
    /// </summary>
    public CashierRef() { }

    /// <summary>
    /// Tells the compiler that this constructor sets Sub, so callers using it need no object
    /// initializer to satisfy the required member.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public CashierRef(string sub, string? name = null)
    {
        Sub = sub;
        Name = name;
    }

    /// <summary>
    /// Sub is the cloud user id; Name is only the display name and may be null.
    /// </summary>
    public required string Sub { get; init; }
    public string? Name { get; init; }
}

/// <summary>Wire spelling for a movement type — shared by the keypad forms, the figure rows,
/// and the per-cashier breakdown so they can't drift.</summary>
public static class CashMovementTypes
{
    /// <summary>Wire value for a movement record.</summary>
    public static string Wire(this CashMovementType t) => t switch
    {
        CashMovementType.PayIn => "pay_in",
        CashMovementType.PayOut => "pay_out",
        _ => "drop"
    };

    /// <summary>Parse a movement record type from its wire value; <c>null</c> for an unknown value.</summary>
    public static CashMovementType? Of(string wire) => wire switch
    {
        "pay_in" => CashMovementType.PayIn,
        "pay_out" => CashMovementType.PayOut,
        "drop" => CashMovementType.Drop,
        _ => null
    };
}
