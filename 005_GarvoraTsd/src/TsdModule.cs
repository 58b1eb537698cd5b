/*
 * Holds the module name constant and the shared enums. These cover session statuses, reasons an
 * operation is blocked, and how each operation behaves offline. They also list every operation
 * kind the terminal supports.
 */
namespace Garvora.Tsd;

public static class TsdModule
{
    /// <summary>
    /// The module's name, the same string as its root namespace.
    /// </summary>
    public const string Name = "Garvora.Tsd";
}

public enum TsdSessionStatus
{
    Open,
    Submitted,
    Posted,
    Cancelled,
}

public enum TsdBlockReason
{
    Forbidden,
    OperationDisabled,
    RuOnly,
    CellsDisabled,
    Vertical,
    NotInstalled,
    Offline,
    Unknown,
}

/// <summary>
/// Four offline classes: read cache, durable draft, command queue and needs network.
/// </summary>
public enum TsdOfflineClass
{
    ReadCache,
    DurableDraft,
    CommandQueue,
    NeedsNetwork,
}

public enum TsdOperationKind
{
    PriceCheck,
    BarcodeCollect,
    Receipt,
    Putaway,
    TransferOut,
    TransferIn,
    Relocation,
    Picking,
    Stocktake,
    Writeoff,
    Return,
    Repricing,
    LabelAudit,
    MarkingAggregate,
    MarkingDisaggregate,
    MarkingIntroduce,
    Egais,
    Vetis,
    PurchaseOrder,
    Cutting,
}
