using Garvora.Core;
using Garvora.Orders;

namespace Garvora.Pos.Money.GiftReceipt;

/// <summary>선물 영수증 화면의 옵션 상태. `Default` = 선물 + 교환 가능일 없음.</summary>
public sealed record GiftReceiptPrefs(GiftReceiptKind Kind, int? ExchangeDays)
{
    /// <summary>
    /// One shared instance; its init-only properties mean changes go through `with`.
    /// </summary>
    public static readonly GiftReceiptPrefs Default = new(GiftReceiptKind.Gift, null);
}
