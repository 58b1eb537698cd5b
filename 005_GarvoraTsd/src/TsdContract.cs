namespace Garvora.Tsd;

/// <summary>The versioned contract (garvora-tsd §0.1, §4.2): wire version, field ceilings and
/// scanner label prefixes.</summary>
public static class TsdContract
{
    /// <summary>Contract version.</summary>
    public const int Version = 1;

    // ── field ceilings (garvora-tsd §4.2 "limit") ───────────────────────────────
    /// <summary>Maximum <c>ops</c> ceiling per command (core-api.md §2).</summary>
    public const int MaxOpsPerCommand = 500;
    /// <summary>Maximum scalar codes per line.</summary>
    public const int MaxCodesPerLine = 1_000;
    /// <summary>Maximum extra purchase orders per receipt.</summary>
    public const int MaxExtraPurchaseOrders = 9;
    /// <summary>Absolute quantity ceiling.</summary>
    public const double MaxAbsQtyDelta = 1_000_000;
    /// <summary>List page size (wire-contract.md).</summary>
    public const int ListPageSize = 200;

    // ── scanner label prefixes (D-6, frozen) ───────────────────────────────────
    public const string LabelCell = "TSDC:";
    /// <summary>
    /// The prefixes are all distinct and all end with a colon, so a scanned body can be identified
    /// by a prefix match before its fields are split.
    /// </summary>
    public const string LabelSession = "TSDS:";
    public const string LabelTask = "TSDT:";
    public const string LabelPlace = "TSDP:";

    /// <summary>Cell QR body: <c>TSDC:{whId}:{cellCode}</c>.</summary>
    public static string CellLabel(string whId, string cellCode) => LabelCell + whId + ":" + cellCode;

    /// <summary>Session QR body (print label): <c>TSDS:{sessionId}</c>.</summary>
    public static string SessionLabel(string sessionId) => LabelSession + sessionId;

    /// <summary>Relocation-task QR body (print label): <c>TSDT:{taskId}</c>.</summary>
    public static string TaskLabel(string taskId) => LabelTask + taskId;

    /// <summary>Pick-place label body (print label): <c>TSDP:{pickListId}:{placeNo}</c>.</summary>
    public static string PlaceLabel(string pickListId, int placeNo) => $"{LabelPlace}{pickListId}:{placeNo}";
}

/// <summary>One ops endpoint pairing (core-api.md "operations → REST map").</summary>
/// <param name="Wire">The job kind / outbox type string on the wire (DE-C); also the path segment.</param>
/// <param name="Session">A device session exists: Reserve + Command + Cancel (§6.11).</param>
/// <param name="Offline">How the app may replay it offline. <see cref="TsdOfflineClass.NeedsNetwork"/>:
/// no Durable draft, no queue — honestly disabled when the network is absent (garvora-tsd §8.3).</param>
/// <param name="HasPost"><c>POST /commands/post</c> pairs the kind (§6.11 route table).</param>
/// <param name="RuOnly">The endpoint exists only on the RU scope (adr-006, garvora-tsd Core.md D-5).</param>
/// <param name="NeedsCells">At least one command answer needs a bin address (ops-api.md §6.2):
/// offline, those places are the Cell-needed sentinel until the answer lands — <b>never</b> a
/// substituted bin (garvora-tsd §2.1, D-3).</param>
public sealed record TsdOperationInfo(
    TsdOperationKind Kind,
    string Wire,
    bool Session,
    TsdOfflineClass Offline,
    bool HasPost,
    bool RuOnly = false,
    bool NeedsCells = false);

public static class TsdOperationKinds
{
    /// <summary>The full table (core-api.md "operations → REST map", garvora-tsd §8, counts D-4).
    /// Wires are taken verbatim from the contract — never invented, never renamed (DE-C).</summary>
    public static IReadOnlyList<TsdOperationInfo> Table { get; } =
    [
        new(TsdOperationKind.PriceCheck,           "price-check",           false, TsdOfflineClass.ReadCache,    false),
        new(TsdOperationKind.BarcodeCollect,       "barcode-collect",       false, TsdOfflineClass.CommandQueue, false),
        new(TsdOperationKind.Receipt,              "receipt",               true,  TsdOfflineClass.CommandQueue, true),
        new(TsdOperationKind.Putaway,              "putaway",               true,  TsdOfflineClass.CommandQueue, true, NeedsCells: true),
        new(TsdOperationKind.TransferOut,          "transfer-out",          true,  TsdOfflineClass.CommandQueue, true),
        new(TsdOperationKind.TransferIn,           "transfer-in",           true,  TsdOfflineClass.CommandQueue, true),
        new(TsdOperationKind.Relocation,           "relocation",            true,  TsdOfflineClass.CommandQueue, true, NeedsCells: true),
        new(TsdOperationKind.Picking,              "picking",               false, TsdOfflineClass.CommandQueue, false),
        new(TsdOperationKind.Stocktake,            "stocktake",             true,  TsdOfflineClass.CommandQueue, true),
        new(TsdOperationKind.Writeoff,             "writeoff",              true,  TsdOfflineClass.CommandQueue, true),
        new(TsdOperationKind.Return,               "return",                true,  TsdOfflineClass.CommandQueue, true),
        new(TsdOperationKind.Repricing,            "repricing",             true,  TsdOfflineClass.CommandQueue, true),
        new(TsdOperationKind.LabelAudit,           "label-audit",           true,  TsdOfflineClass.CommandQueue, false),
        new(TsdOperationKind.MarkingAggregate,     "marking-aggregate",     true,  TsdOfflineClass.NeedsNetwork, true, RuOnly: true),
        new(TsdOperationKind.MarkingDisaggregate,  "marking-disaggregate",  true,  TsdOfflineClass.NeedsNetwork, true, RuOnly: true),
        new(TsdOperationKind.MarkingIntroduce,     "marking-introduce",     true,  TsdOfflineClass.NeedsNetwork, true, RuOnly: true),
        new(TsdOperationKind.Egais,                "egais",                 false, TsdOfflineClass.NeedsNetwork, false, RuOnly: true),
        new(TsdOperationKind.Vetis,                "vetis",                 false, TsdOfflineClass.NeedsNetwork, false, RuOnly: true),
        new(TsdOperationKind.PurchaseOrder,        "purchase-order",        false, TsdOfflineClass.NeedsNetwork, false),
        new(TsdOperationKind.Cutting,              "cutting",               false, TsdOfflineClass.NeedsNetwork, false),
    ];

    /// <summary>
    /// All keeps the row order of Table.
    /// </summary>
    public static IReadOnlyList<TsdOperationKind> All { get; } = [.. Table.Select(t => t.Kind)];

    /// <summary>
    /// ToDictionary throws on a duplicate key, so a repeated Kind or Wire in Table fails at type
    /// initialisation. Kind and Wire must each be unique.
    /// </summary>
    private static readonly Dictionary<TsdOperationKind, TsdOperationInfo> ByKind = Table.ToDictionary(t => t.Kind);
    /// <summary>
    /// Wire lookup is ordinal and case-sensitive; "Receipt" does not match "receipt".
    /// </summary>
    private static readonly Dictionary<string, TsdOperationKind> ByWire = Table.ToDictionary(t => t.Wire, t => t.Kind, StringComparer.Ordinal);

    /// <summary>
    /// These lookups throw KeyNotFoundException for a kind that has no row in Table, so every enum
    /// value used must have a row.
    /// </summary>
    public static TsdOperationInfo Info(this TsdOperationKind kind) => ByKind[kind];
    public static string Wire(this TsdOperationKind kind) => ByKind[kind].Wire;
    public static bool Session(this TsdOperationKind kind) => ByKind[kind].Session;
    public static TsdOfflineClass Offline(this TsdOperationKind kind) => ByKind[kind].Offline;
    public static bool HasPost(this TsdOperationKind kind) => ByKind[kind].HasPost;
    public static bool RuOnly(this TsdOperationKind kind) => ByKind[kind].RuOnly;
    public static bool NeedsCells(this TsdOperationKind kind) => ByKind[kind].NeedsCells;
    /// <summary>
    /// FromWire returns null for null or unknown input instead of throwing, so callers must handle
    /// null.
    /// </summary>
    public static TsdOperationKind? FromWire(string? s) => s is not null && ByWire.TryGetValue(s, out var k) ? k : null;
}

public static class TsdOfflineClasses
{
    /// <summary>
    /// Each enum value maps to exactly one wire string. A value added to the enum without a case
    /// here throws instead of sending an unknown string.
    /// </summary>
    public static string Wire(this TsdOfflineClass c) => c switch
    {
        TsdOfflineClass.ReadCache => "read-cache",
        TsdOfflineClass.DurableDraft => "durable-draft",
        TsdOfflineClass.CommandQueue => "command-queue",
        TsdOfflineClass.NeedsNetwork => "needs-network",
        _ => throw new ArgumentOutOfRangeException(nameof(c)),
    };
}

public static class TsdSessionStatuses
{
    public static string Wire(this TsdSessionStatus s) => s switch
    {
        TsdSessionStatus.Open => "open",
        TsdSessionStatus.Submitted => "submitted",
        TsdSessionStatus.Posted => "posted",
        TsdSessionStatus.Cancelled => "cancelled",
        _ => throw new ArgumentOutOfRangeException(nameof(s)),
    };

    /// <summary>Operator-row visibility (garvora-tsd §3): posted and cancelled carry no lift.</summary>
    public static bool IsClosed(this TsdSessionStatus s) =>
        s is TsdSessionStatus.Posted or TsdSessionStatus.Cancelled;

    /// <summary>
    /// Matching is exact and case-sensitive; anything else, including null, gives null and not a
    /// default status.
    /// </summary>
    public static TsdSessionStatus? FromWire(string? s) => s switch
    {
        "open" => TsdSessionStatus.Open,
        "submitted" => TsdSessionStatus.Submitted,
        "posted" => TsdSessionStatus.Posted,
        "cancelled" => TsdSessionStatus.Cancelled,
        _ => null,
    };

    public static IReadOnlyList<TsdSessionStatus> All { get; } =
    [
        TsdSessionStatus.Open, TsdSessionStatus.Submitted,
        TsdSessionStatus.Posted, TsdSessionStatus.Cancelled,
    ];
}

public static class TsdBlockReasons
{
    public static string Wire(this TsdBlockReason r) => r switch
    {
        TsdBlockReason.Forbidden => "forbidden",
        TsdBlockReason.OperationDisabled => "operation_disabled",
        TsdBlockReason.RuOnly => "ru_only",
        TsdBlockReason.CellsDisabled => "cells_disabled",
        TsdBlockReason.Vertical => "vertical",
        TsdBlockReason.NotInstalled => "not_installed",
        TsdBlockReason.Offline => "offline",
        TsdBlockReason.Unknown => "unknown",
        _ => throw new ArgumentOutOfRangeException(nameof(r)),
    };

    /// <summary>
    /// This is the exact inverse of Wire, so the two switches must be changed together to keep
    /// round trips intact.
    /// </summary>
    public static TsdBlockReason? FromWire(string? s) => s switch
    {
        "forbidden" => TsdBlockReason.Forbidden,
        "operation_disabled" => TsdBlockReason.OperationDisabled,
        "ru_only" => TsdBlockReason.RuOnly,
        "cells_disabled" => TsdBlockReason.CellsDisabled,
        "vertical" => TsdBlockReason.Vertical,
        "not_installed" => TsdBlockReason.NotInstalled,
        "offline" => TsdBlockReason.Offline,
        "unknown" => TsdBlockReason.Unknown,
        _ => null,
    };
}
