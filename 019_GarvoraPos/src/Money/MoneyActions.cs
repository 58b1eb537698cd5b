/*
 * Declares the money vocabulary for approvals, cash movements, corporate and gift-card rejections,
 * debt-limit gates, discrepancies, no-receipt sales, payables, risk events, QR payment, shift
 * changes and staff credential messages. It also declares MoneyPost, a delegate that posts a
 * JsonObject body to a path. Every enum is numbered from zero in the order declared, so an unset
 * value is its first member and reordering changes any stored integer.
 */
using System;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Pos.Bridge;
using Garvora.Pos.Card;
using Garvora.Pos.Controller;
using Garvora.Pos.Data;

namespace Garvora.Pos.Money;

/// <summary>
/// There are seven members, from Discount=0 to ForeignTable=6.
/// </summary>
public enum ApprovalKind { Discount, Void, Refund, DebtLimit, Reprint, Restriction, ForeignTable }

public enum CashMovementType { PayIn, PayOut, Drop }

public enum CorporateReject
{
    NotFound,
    Inactive,
    Insufficient,
    OverAllowance,
    OverCreditLimit,
    AlreadyApplied,
    NothingDue,
    Unavailable,
    Generic,
}

/// <summary>
/// None is member zero, so an unset gate means no extra step.
/// </summary>
public enum DebtLimitGate { None, Confirm, Pin }

public enum DiscrepancyKind { Exact, Shortage, Overage }

public enum GiftCardReject { NotFound, Disabled, Expired, CurrencyMismatch, NoBalance, Generic }

/// <summary>
/// Any async method that takes a path, a JsonObject body and a token and returns a JsonObject can
/// be supplied here.
/// </summary>
public delegate Task<JsonObject> MoneyPost(string path, JsonObject body, CancellationToken ct);

public enum MovementDocKind { Supplier, Deposit }

public enum NoReceiptAccess { Self, Senior }

public enum NoReceiptError
{
    StationMode,
    Offline,
    Forbidden,
    ApproverNoRights,
    OpConflict,
    Invalid,
    RuMarked,
    ShiftRequired,
    Failed,
}

public enum NoReceiptProblem { NoLines, TooMany, NoName, BadQty, BadPrice, NoReason }

public enum PayableOutcome { Posted, Duplicate, NoRights, NotSupplier, Offline, Failed }

public enum PinPadEntryKind { Pin, Badge }

/// <summary>
/// These snake_case const strings are compiled into referencing assemblies, so changing a value
/// requires rebuilding the callers that use it.
/// </summary>
public static class PosRiskEventType
{
    public const string ManualDiscount = "manual_discount";
    public const string OrderCancel = "order_cancel";
    public const string ItemVoidAfterSend = "item_void_after_send";
    public const string Refund = "refund";
    public const string DrawerNoSale = "drawer_no_sale";
    public const string ReceiptReprint = "receipt_reprint";
    public const string CashShiftDiscrepancy = "cash_shift_discrepancy";
    public const string CardPaymentManual = "card_payment_manual";
    public const string RegisterLock = "register_lock";
    public const string RegisterRetire = "register_retire";
    public const string ReaderTipUnrecorded = "reader_tip_unrecorded";
    public const string LineMove = "line_move";
    public const string MenuItemEdit = "menu_item_edit";
    public const string BarcodeBind = "barcode_bind";
    public const string OpenAmount = "open_amount";
    public const string PriceOverride = "price_override";
    public const string PaymentAdjust = "payment_adjust";
}

/// <summary>
/// Waiting is member zero, so a fresh phase starts as Waiting.
/// </summary>
public enum QrPayPhase { Waiting, Partial, Covered }

public enum RepayCheck { Ok, Empty, TooMuch }

public enum ReportKind { X, Z }

public enum RiskPostOutcome { Stored, Rejected, Unavailable }

public enum RiskRecordState { Stored, Queued }

public enum ShiftChangeFailure
{
    Same,
    Started,
    Locked,
    Duplicate,
    NotYours,
    NotFound,
    InvalidTime,
    Forbidden,
    Generic,
}

public enum ShiftHistoryPeriod { Recent, Today, Yesterday, Week, LastWeek, Month }

/// <summary>
/// There are sixteen members. The success messages PinSaved, BadgeSaved and BadgeCleared sit at 13
/// to 15 after the failures, so a default value is PinNotFound and not a success.
/// </summary>
public enum StaffCredentialsMsg
{
    PinNotFound,
    BadgeNotFound,
    NoManageRights,
    Network,
    LoadFailed,
    PinTaken,
    PinInvalid,
    BadgeTaken,
    BadgeInvalid,
    BadgeUnavailable,
    NoRights,
    OutOfScope,
    Generic,
    PinSaved,
    BadgeSaved,
    BadgeCleared,
}
