/*
 * Immutable records that carry birthday-gift data: candidate lines, a discount outcome or refusal,
 * an applied redemption, and claim or offer status.
 */
using Garvora.Orders;
using System.Text.Json;

namespace Garvora.Pos.Taking;

#region result types

public sealed record BirthdayGiftLine(string LineId, string ItemId, double Quantity, double Gross,
                                      bool HasLineDiscount = false, bool PriceFloor = false);

public sealed record BirthdayGiftDiscount(BirthdayGiftRefusal Refusal, double Pct = 0,
                                          string LineId = null, string ItemId = null, double Unit = 0, double LineGross = 0)
{
    /// <summary>
    /// Ok holds only when Refusal is None.
    /// </summary>
    public bool Ok => Refusal == BirthdayGiftRefusal.None;
    /// <summary>
    /// A refused result never counts as a line discount, even when LineId is set; an accepted one
    /// with null LineId is not a line discount either.
    /// </summary>
    public bool IsLine => Ok && LineId != null;
}

public sealed record BirthdayGiftApplied(string RedeemRef, int Period, string Phone, BirthdayReward Reward,
                                         PosCheckDiscountRule OrderRule = null, string LineId = null);

#endregion

#region records

public sealed record BirthdayClaim(string At, string ByName = null, string OrderId = null, bool Mine = false);

/// <summary>
/// Every field but Status defaults to null.
/// </summary>
public sealed record BirthdayOfferResult(string Status, int? Delta = null, int? Period = null,
                                         BirthdayReward Reward = null, BirthdayClaim Claim = null);

#endregion
