/*
 * Gathers every service, callback and setting a PosController needs into one record that is filled
 * in through an object initializer. Orders, Post, OwnerId, Staff, Menu and Products are required.
 * The other members stay null if not set, except Fiscal, FormFactor, IsOnline and StationId, which
 * have defaults. Many members are delegates, so their values are fetched each time they are called
 * rather than once at construction.
 */
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Money;
using Garvora.Pos.Offline;
using Garvora.Pos.Sync;
using Garvora.Core.Models;

namespace Garvora.Pos.Controller;

/// <summary>
/// The <see cref="PosController"/>'s whole dependency surface, as one record.
/// </summary>
public sealed record PosControllerServices
{
    /// <summary>
    /// A caller must still use an object initializer that sets all required members, or the
    /// compiler rejects the creation.
    /// </summary>
    public PosControllerServices()
    {
    }

    public required IPosOrdersHost Orders { get; init; }

    public required MoneyPost Post { get; init; }

    /// <summary>
    /// Put has the same type as Post but is optional, so it is null unless supplied.
    /// </summary>
    public MoneyPost Put { get; init; }

    public required Func<CancellationToken, Task<string>> OwnerId { get; init; }

    public required Func<StaffIdentity> Staff { get; init; }

    public required IPosMenuSource Menu { get; init; }

    public required IPosProductsSource Products { get; init; }

    /// <summary>
    /// Without a supplied channel, Fiscal is PosFiscalChannel.None rather than null.
    /// </summary>
    public PosFiscalChannel Fiscal { get; init; } = PosFiscalChannel.None;

    public IPosViewSettingsSource ViewSettings { get; init; }

    public PosFormFactor FormFactor { get; init; } = PosFormFactor.Desktop;

    public TicketDraftStore Drafts { get; init; }

    public OfflineRefIssuer OfflineRefs { get; init; }

    public Func<string, CancellationToken, Task<bool>> PaymentUnreconciled { get; init; }

    public Func<IPosShiftCommands> ShiftJournal { get; init; }

    public Func<ReceiptsJournal> ReceiptsJournal { get; init; }

    public RefundSagaStore RefundSagas { get; init; }

    public SaleSagaStore SaleSagas { get; init; }

    public Func<string, string, CancellationToken, Task<bool>> PaymentQueued { get; init; }

    public ShiftLedger ShiftLedger { get; init; }

    /// <summary>
    /// The static lambda always returns true, so the station counts as online unless a caller
    /// supplies its own check.
    /// </summary>
    public Func<bool> IsOnline { get; init; } = static () => true;

    public Garvora.Sync.ILocalCopyPort Copy { get; init; }

    public PosKdsDraftChannel KdsDraft { get; init; }

    public ITicketSyncChannel TicketSync { get; init; }

    public Func<string, string, CancellationToken, Task> RiskUpload { get; init; }

    public Func<string, CancellationToken, Task<IReceiptsDb>> ReceiptsDb { get; init; }

    public GuestDirectory Guests { get; init; }

    public Func<CancellationToken, Task<PosPermissionsConfig>> Permissions { get; init; }

    public Func<string, PosVoidPolicy> VoidPolicyOf { get; init; }

    public Func<bool, string, CancellationToken, Task> FiscalDayMirror { get; init; }

    /// <summary>
    /// StationId defaults to an empty string, not null.
    /// </summary>
    public string StationId { get; init; } = "";

    /// <summary>
    /// This is the only member with a public setter, so StationName can change after construction.
    /// Record equality also compares it.
    /// </summary>
    public string StationName { get; set; }

    /// <summary>Return-reason list lookup.</summary>
    public Func<string, IReadOnlyList<ReturnReasonDef>> ReturnReasonsOf { get; init; }

    /// <summary>The home-location id.</summary>
    public Func<string> HomeLocationId { get; init; }
}
