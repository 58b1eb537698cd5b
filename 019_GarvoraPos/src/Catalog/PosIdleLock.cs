/*
 * Stateless decision helpers for the point-of-sale screen. PosIdleLock decides from millisecond
 * timestamps whether an idle register should lock. PosAutoNext decides whether a paid sale may
 * close by itself. ShouldClosePc turns a finished payment into the flags that ShouldClose checks,
 * and ShouldClose uses FiscalWarning to classify the fiscal status.
 */
namespace Garvora.Pos.Catalog;

public static class PosIdleLock
{
    public const int MaxMinutes = 120;

    public const int TickMs = 15_000;

    /// <summary>
    /// Minutes are clamped to 0..120, and 0 turns locking off. For example, 5 minutes locks once
    /// 300000 ms have passed, and 500 is treated as 120.
    /// </summary>
    public static bool ShouldLock(int minutes, long lastActivityMs, long nowMs, bool locked, bool busy = false)
        => Math.Clamp(minutes, 0, MaxMinutes) is var m and > 0 && !locked && !busy
           && nowMs - lastActivityMs >= m * 60_000L;

    public static readonly IReadOnlyList<int> Choices = [0, 2, 5, 10, 15, 30];
}

public static class PosAutoNext
{
    public static bool ShouldClose(bool enabled, bool fastCheckout, bool tableMode, bool hasTable,
        double change, string? fiscal, bool? fiscalNotices, bool showcase, bool receiptPending)
    {
        if (!enabled || fastCheckout) return false;
        if (tableMode || hasTable) return false;
        if (change > 0.004) return false;
        var fw = FiscalWarning(fiscal, fiscalNotices, showcase);
        if (fw is not null and not "showcase") return false;
        return !receiptPending;
    }

    public static string? FiscalWarning(string? status, bool? notices, bool showcase)
    {
        // A missing or finished fiscal status means no warning. A "not_required" status warns only
        // when notices are not explicitly false; on a showcase it yields "showcase", which
        // ShouldClose does not treat as blocking.
        if (status is null or "done") return null;
        if (status == "not_required")
            return showcase ? "showcase" : notices == false ? null : "not_printed";
        return status;
    }

    public static bool ShouldClosePc(bool enabled, Garvora.Orders.Pay.PaymentProgress progress, PosAutoNextSale? sale)
    {
        if (progress is not Garvora.Orders.Pay.PaymentProgress.Done d || sale is null) return false;
        if (d.Canon != Garvora.Auth.Canon.CanonOutcome.Confirmed) return false;
        if (d.ReceiptRecorded == false) return false;
        if (d.FiscalText is null && d.FiscalOk is null) return false;
        // A successful fiscal result maps to "done" and anything else to "failed". An offline sale
        // is passed as the pending-receipt flag, so it blocks the close.
        return ShouldClose(enabled, false, sale.TableMode, sale.HasTable, sale.Change,
            d.FiscalOk == true ? "done" : "failed",
            null, false, sale.Offline);
    }
}

public sealed record PosAutoNextSale(double Change, bool TableMode, bool HasTable, bool Offline);
