using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Pos.Catalog;
using Garvora.Pos.Money.FiscalFirst;

namespace Garvora.Pos.Controller;

/// <summary>
/// Сводка отложенных чеков по открытым счетам: сколько их и какой открытый счёт из них
/// показать.
/// </summary>
public sealed record PrecheckChecklistItem(int Count, string OpenOrderId, bool OpenIsCurrent);

/// <summary>
/// Чистые решения фискализации POS-проводок. Ни SQLite, ни диалогов — чтобы флаги,
/// контур и запрет смешанных методов решались одинаково на обоих кабинетах.
/// </summary>
public static class PosPrecheckFiscalRu
{

    /// <summary>Ответ на попытку занести позицию в открытый счёт.</summary>
    public static PrecheckEntryRefusal? EntryRefusal(bool ru, bool on, bool awaiting,
                                                     PrecheckEntry entry)
    {
        if (!ru) return null;
        // Checked before the on flag, so a bill with a waiting receipt refuses every entry even
        // when the flag is off; only a non-ru caller skips this.
        if (awaiting) return PrecheckEntryRefusal.LinePaid;             // 0128: оплаченный счёт крепок
        if (!on) return null;
        // With the flag on, only these two entry kinds are refused as mixed; every other entry
        // passes.
        if (entry is PrecheckEntry.AddVariant or PrecheckEntry.AmendTable)
            return PrecheckEntryRefusal.Mixed;
        return null;
    }

    /// <summary>
    /// 0128: order_id открытых счетов, на которых уже есть чек: их позиции оплачены, врач
    /// больше не трогает — картой или наличными, метод роли не играет.
    /// </summary>
    public static HashSet<string> AwaitingOrderIds(IEnumerable<FiscalFirstPending> pending)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        // A null sequence counts as empty; null items, empty order ids and any state other than
        // the exact, case-sensitive "awaiting" are skipped.
        foreach (var p in pending ?? Array.Empty<FiscalFirstPending>())
            if (p is not null && p.State == "awaiting" && !string.IsNullOrEmpty(p.OrderId))
                result.Add(p.OrderId);
        return result;
    }

    /// <summary>Хоть один счёт из <paramref name="orderIds"/> уже оплачен (0128).</summary>
    public static bool AnyAwaiting(IEnumerable<string> orderIds, IReadOnlySet<string> awaiting)
    {
        // With nothing awaiting, orderIds is never enumerated.
        if (awaiting.Count == 0) return false;
        foreach (var id in orderIds)
            if (!string.IsNullOrEmpty(id) && awaiting.Contains(id)) return true;
        return false;
    }

    /// <summary>
    /// Сводка «предчек»: число разных счетов с ждущим чеком. Если среди них текущий счёт —
    /// он и отмечается; иначе берётся первый из них, который ещё открыт.
    /// </summary>
    public static PrecheckChecklistItem Checklist(IEnumerable<FiscalFirstPending> pending,
        string currentOrderId, IEnumerable<string> openOrderIds)
    {
        // A list keeps the first-seen order of pending items, so the fallback pick below is the
        // earliest awaiting bill that is still open.
        var ours = new List<string>();
        foreach (var p in pending ?? Array.Empty<FiscalFirstPending>())
            if (p is not null && p.State == "awaiting" && !string.IsNullOrEmpty(p.OrderId)
                && !ours.Contains(p.OrderId)) ours.Add(p.OrderId);
        // With no awaiting bills, the item carries a zero count and a null order id.
        if (ours.Count == 0) return new PrecheckChecklistItem(0, null, false);
        // The current bill wins even if it is not among the open ids.
        if (!string.IsNullOrEmpty(currentOrderId) && ours.Contains(currentOrderId))
            return new PrecheckChecklistItem(ours.Count, currentOrderId, true);
        var open = new HashSet<string>(openOrderIds, StringComparer.Ordinal);
        // Null when no awaiting bill is still open; Count still covers every distinct awaiting
        // bill.
        var missing = ours.FirstOrDefault(open.Contains);
        return new PrecheckChecklistItem(ours.Count, missing, false);
    }

    /// <summary>
    /// Переключение «Есть чек» запрещено, пока чек ждёт и ещё не сохранён.
    /// </summary>
    public static bool BlocksSwitch(bool awaiting, bool persisted) => awaiting && !persisted;

    /// <summary>
    /// opId проводки ресторанной суммы и госоплаты: в поездке (<paramref name="fiscalFirstPunch"/>)
    /// оба несут <paramref name="baseOpId"/>. Вне поездки — opId первого чека заказа.
    /// </summary>
    public static string PoursOpId(string baseOpId, string receiptOpId, bool fiscalFirstPunch) =>
        fiscalFirstPunch ? baseOpId : receiptOpId;

    /// <summary>
    /// opId ресторанного чека другого метода на смене: каждый следующий чек
    /// получает <c>{incomeOpId}-ffo{switchNo}</c>.
    /// </summary>
    public static string OtherMethodOpId(string incomeOpId, int switchNo) =>
        $"{incomeOpId}-ffo{switchNo}";

    /// <summary>Методы одного чека: наличка и карта.</summary>
    public static bool IsMethod(string m) => m is "cash" or "card";
}

/// <summary>
/// Результат переключения метода в фоне.
/// </summary>
public sealed record FiscalFirstOtherResult(FiscalFirstPending Pending, string Refusal,
                                            bool FirstDone = false);

/// <summary>
/// Результат нажатия быстрой плитки POS.
/// </summary>
public sealed record PosQuickTileTap(PosQuickTileAction Action, string Message = null,
                                     CdnMenuItem Item = null,
                                     IReadOnlyList<OrderComboSelection> Previous = null,
                                     int Quantity = 1, bool Plain = false);

/// <summary>
/// Исход действия над строкой услуги.
/// </summary>
public sealed record LineEditResult(LineEditOutcome Outcome, string Detail = null,
                                    string RestLineId = null)
{
    /// <summary>
    /// Nothing (no change needed) counts as success alongside Done and Queued.
    /// </summary>
    public bool Ok => Outcome is LineEditOutcome.Done or LineEditOutcome.Queued or LineEditOutcome.Nothing;
}
