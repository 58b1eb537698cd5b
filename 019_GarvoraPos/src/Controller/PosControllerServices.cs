/*
 * Bundles the dependencies a POS controller is built with: order host, money posting, staff
 * identity, and menu and product sources, plus optional stores, journals and callbacks. Members
 * marked required must be set in the object initializer. All others fall back to null or to the
 * defaults given here, so any code using them has to handle their absence.
 */
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Money;
using Garvora.Pos.Money.FiscalFirst;
using Garvora.Pos.Money.PaymentAdjust;
using Garvora.Pos.Offline;
using Garvora.Pos.Sync;
using Garvora.Sync;
using PosPermissionsConfig = Garvora.Pos.Permissions.PosPermissionsConfig;

namespace Garvora.Pos.Controller;

/// <summary>
/// As a record, equality compares every member. Delegate members compare by reference, so two
/// instances built from separately written lambdas are not equal.
/// </summary>
public sealed record PosControllerServices
{
    // mandatory
    public required IPosOrdersHost Orders { get; init; }
    public required MoneyPost Post { get; init; }
    public MoneyPost? Put { get; init; }
    /// <summary>
    /// The owner id is a delegate rather than a stored string, so the value comes from whenever it
    /// is invoked, not from construction time.
    /// </summary>
    public required Func<CancellationToken, Task<string>> OwnerId { get; init; }
    public required Func<StaffIdentity> Staff { get; init; }
    public Func<StaffIdentity>? Waiter { get; init; }
    public required IPosMenuSource Menu { get; init; }
    public required IPosProductsSource Products { get; init; }

    // ── optional ────────────────────────────────────────────────
    public PosFiscalChannel Fiscal { get; init; } = PosFiscalChannel.None;
    public IPosViewSettingsSource? ViewSettings { get; init; }
    public PosFormFactor FormFactor { get; init; } = PosFormFactor.Desktop;
    public TicketDraftStore? Drafts { get; init; }
    public OfflineRefIssuer? OfflineRefs { get; init; }
    public Func<string, CancellationToken, Task<bool>>? PaymentUnreconciled { get; init; }
    /// <summary>
    /// Both the delegate and its result are nullable: the factory may be missing, or present and
    /// still return no journal.
    /// </summary>
    public Func<IPosShiftCommands?>? ShiftJournal { get; init; }
    public Func<ReceiptsJournal?>? ReceiptsJournal { get; init; }
    public RefundSagaStore? RefundSagas { get; init; }
    public PaymentAdjustDebtStore? PaymentAdjustDebts { get; init; }
    public FiscalFirstStore? FiscalFirst { get; init; }
    public SaleSagaStore? SaleSagas { get; init; }
    public Func<string, string, CancellationToken, Task<bool>>? PaymentQueued { get; init; }
    public ShiftLedger? ShiftLedger { get; init; }
    /// <summary>
    /// Without an explicit probe, the station is treated as always online.
    /// </summary>
    public Func<bool> IsOnline { get; init; } = () => true;
    public ILocalCopyPort? Copy { get; init; }
    public PosKdsDraftChannel? KdsDraft { get; init; }
    public ITicketSyncChannel? TicketSync { get; init; }
    public Func<string, string, CancellationToken, Task>? RiskUpload { get; init; }
    public PosRiskQueue? RiskQueue { get; init; }
    public Func<string, CancellationToken, Task<IReceiptsDb>>? ReceiptsDb { get; init; }
    public GuestDirectory? Guests { get; init; }
    public Func<string, CancellationToken, Task<string>>? DataText { get; init; }
    public Func<string, JsonObject, string, string, string, CancellationToken, Task<SignalResult>>? DataSignal { get; init; }
    public Func<CancellationToken, Task<PosPermissionsConfig>>? Permissions { get; init; }
    public Func<string, PosVoidPolicy>? VoidPolicyOf { get; init; }
    public Func<bool, string, CancellationToken, Task>? FiscalDayMirror { get; init; }
    /// <summary>
    /// An empty string is the default when no station is configured.
    /// </summary>
    public string StationId { get; init; } = "";
    /// <summary>
    /// Unlike the init-only members, this has a public setter, so the name can change after the
    /// record is built.
    /// </summary>
    public string StationName { get; set; } = "";
    public Func<string, IReadOnlyList<ReturnReasonDef>>? ReturnReasonsOf { get; init; }
    public Func<string>? HomeLocationId { get; init; }
    public Func<string, CancellationToken, Task<JsonObject?>>? PaymentStatuses { get; init; }
    public Func<string, CancellationToken, Task<JsonObject?>>? PublicProfile { get; init; }
}
