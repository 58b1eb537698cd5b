using System.Text.Json.Nodes;
using Garvora.Core.Models;

namespace Garvora.Pos.Money;

/// <summary>The QR-pay rules over a bill's partial payments: which parts the guest paid online,
/// how much arrived since the QR was shown, and the resulting phase.</summary>
public static class QrPay
{
    /// <summary>A partial the guest paid online (method <c>online</c>).</summary>
    public static bool IsOnlinePart(OrderPartialPayment p) =>
        string.Equals(p.Method?.Trim(), "online", StringComparison.OrdinalIgnoreCase);

    /// <summary>The online parts whose id was not known when the session opened.</summary>
    public static IReadOnlyList<OrderPartialPayment> NewOnlineParts(
        IEnumerable<OrderPartialPayment>? partials, IEnumerable<string> knownIds)
    {
        var known = knownIds.ToHashSet(StringComparer.Ordinal);
        return (partials ?? []).Where(p => IsOnlinePart(p) && (p.Id is null || !known.Contains(p.Id))).ToList();
    }

    /// <summary>Whether some online part went through a provider that may issue its own receipt.</summary>
    public static bool OnlinePartsNeedStatuses(IEnumerable<OrderPartialPayment>? partials) =>
        (partials ?? []).Any(p => IsOnlinePart(p) && IsYookassa(p));

    /// <summary>The ids of the online parts this till must put on its own receipt: all of them,
    /// except a provider's parts when that provider already issues the receipt (not in KZ).</summary>
    public static IReadOnlySet<string> OwnReceiptOnlinePartIds(IEnumerable<OrderPartialPayment>? partials,
        string? country, bool yookassaReceipt) =>
        (partials ?? []).Where(p => IsOnlinePart(p) && p.Id is not null
                && !(yookassaReceipt && IsYookassa(p) && !string.Equals(country, "KZ", StringComparison.OrdinalIgnoreCase)))
            .Select(p => p.Id!).ToHashSet(StringComparer.Ordinal);

    private static bool IsYookassa(OrderPartialPayment p) =>
        string.Equals(p.Provider?.Trim(), "yookassa", StringComparison.OrdinalIgnoreCase);

    /// <summary>The known parts followed by the fresh ones whose id is not among them yet.</summary>
    public static IEnumerable<OrderPartialPayment> MergePartials(IEnumerable<OrderPartialPayment>? have,
        IEnumerable<OrderPartialPayment> fresh)
    {
        var list = (have ?? []).ToList();
        var ids = list.Where(p => p.Id is not null).Select(p => p.Id!).ToHashSet(StringComparer.Ordinal);
        return list.Concat(fresh.Where(p => p.Id is not null && ids.Add(p.Id)));
    }

    /// <summary>The bill's QR key (posPayment.qrPay.key), or a new one to stamp when it has none.</summary>
    public static (string Key, bool IsNew) KeyFor(JsonNode? order, string? fresh) =>
        order?["posPayment"]?["qrPay"]?["key"] is JsonValue v && v.TryGetValue<string>(out var k) && !string.IsNullOrWhiteSpace(k)
            ? (k, false)
            : (fresh ?? Guid.NewGuid().ToString("N"), true);

    /// <summary>The order patch that stamps the QR key.</summary>
    public static JsonObject KeyPatch(string key) =>
        new() { ["posPayment"] = new JsonObject { ["qrPay"] = new JsonObject { ["key"] = key } } };

    /// <summary>The guest's pay page of this bill on the storefront.</summary>
    public static string BillUrl(string storefront, string orderId, string key) =>
        $"{storefront.TrimEnd('/')}/bill/{Uri.EscapeDataString(orderId)}?key={Uri.EscapeDataString(key)}";

    /// <summary>The parts' total in minor units.</summary>
    public static long SumMinor(IEnumerable<OrderPartialPayment> parts) =>
        parts.Sum(p => (long)Math.Round(p.AmountMinor));

    /// <summary>Covered once nothing is due, Partial once some online money arrived, else Waiting.</summary>
    public static QrPayPhase Phase(long dueMinor, long sinceMinor) =>
        dueMinor <= 0 ? QrPayPhase.Covered : sinceMinor > 0 ? QrPayPhase.Partial : QrPayPhase.Waiting;
}
