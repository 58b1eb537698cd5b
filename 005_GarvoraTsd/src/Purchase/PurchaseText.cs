using System.Globalization;

namespace Garvora.Tsd.Purchase;

/// <summary>Framework-free display strings for the purchase flow.</summary>
public static class PurchaseText
{
    /// <summary>The log line and status colour for a given send result (red on a failure).</summary>
    public static (string Text, string Code, bool Failed) Outcome(TsdApiResult<PoSendResult> r, string needsNetwork)
        => r switch
        {
            TsdApiResult<PoSendResult>.Ok o => (o.Value.Emailed ? "PoSent" : "PoDrafted", o.Value.OrderNo, false),
            TsdApiResult<PoSendResult>.Failed f => ("PoFailed", f.Code, true),
            TsdApiResult<PoSendResult>.Network => ("PoFailed", needsNetwork, true),
            _ => ("PoFailed", "unauthorized", true),
        };

    /// <summary>Up to three decimals, unit appended.</summary>
    public static string? StockQty(double? qty, string? unit) =>
        qty is not { } q ? null
        : Math.Round(q, 3).ToString("0.###", CultureInfo.InvariantCulture)
          + (string.IsNullOrEmpty(unit) ? "" : " " + unit);
}
