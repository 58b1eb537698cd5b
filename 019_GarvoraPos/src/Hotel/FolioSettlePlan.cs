/*
 * Records the tenders and amounts of a folio settlement plan; amounts ending in Minor are in minor
 * units.
 */
namespace Garvora.Pos.Hotel;

/// <summary>受け取り内訳。金額は最小単位。</summary>
public sealed record FolioTender(string Method, long AmountMinor);

/// <summary>
/// 精算の計画。PayOnly は Op が pay のとき。
/// </summary>
public sealed record FolioSettlePlan(
    string Op,
    string ReceiptOpId,
    string PaymentId,
    IReadOnlyList<FolioTender> Tenders,
    long BalanceMinor,
    long ReceiptMinor,
    double Received,
    double Change,
    bool CashReceipt,
    IReadOnlyList<FolioTender> PayTenders,
    int PaySign = 1)
{
    /// <summary>
    /// Any other Op value, including a different letter case, is not pay-only.
    /// </summary>
    public bool PayOnly => Op == "pay";
}
