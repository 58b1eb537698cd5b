using Garvora.Core.Json;

namespace Garvora.Core.Models;

/// <summary>Tax split carried on <c>order.payment-changed</c>.</summary>
public sealed record OrderTaxStamp : WireModel
{
    public double? Rate { get; set; }
    public bool? Inclusive { get; set; }
    public string? ApplyTo { get; set; }
    public string? Label { get; set; }
    public double? Amount { get; set; }
    public List<OrderTaxStampLine>? Lines { get; set; }
}

public sealed record OrderTaxStampLine : WireModel
{
    public double? Amount { get; set; }
}

/// <summary>Recorded packaging fee on an order. Fields are
/// nullable because the envelope is permissive JSON.</summary>
public sealed record OrderPackagingFee : WireModel
{
    public string? Mode { get; set; }
    /// <summary>Unit count for physical-bag rows.</summary>
    public double? Qty { get; set; }
    /// <summary>Per-unit price, minor units (physical-bag rows only).</summary>
    public double? UnitMinor { get; set; }
    /// <summary>Charge total, minor units.</summary>
    public double? AmountMinor { get; set; }
    /// <summary>Volumetric capacity units the fee was priced from.</summary>
    public double? Units { get; set; }
    public string? Currency { get; set; }
    /// <summary>Packaging product name.</summary>
    public string? Name { get; set; }
    public string? OrderType { get; set; }
    /// <summary>Which system added the fee.</summary>
    public string? Source { get; set; }

    /// <summary><see cref="AmountMinor"/> as whole minor units;
    /// 0 when non-positive or non-finite (fail closed).</summary>
    public long AmountMinorOrZero()
    {
        // A missing amount is mapped to NaN so the single finiteness test rejects null, NaN and
        // infinity together.
        if (!double.IsFinite(AmountMinor ?? double.NaN) || AmountMinor.GetValueOrDefault() <= 0)
        {
            return 0L;
        }

        // Floor of value plus 0.5 rounds half up: 149.5 becomes 150 and 149.4 becomes 149. A value
        // between 0 and 0.5 passes the guard yet still returns 0.
        return (long)Math.Floor(AmountMinor.GetValueOrDefault() + 0.5);
    }

    /// <summary>The physical-bag line priced from the recorded values, or
    /// <c>null</c> when either value is missing, non-finite or non-positive.</summary>
    public (int qty, long unitMinor)? Line()
    {
        // Both values must be finite before rounding, since casting NaN or infinity to an integer
        // type gives no usable count.
        if (!double.IsFinite(Qty ?? double.NaN) || !double.IsFinite(UnitMinor ?? double.NaN))
        {
            return null;
        }

        // Rounds half up, so a Qty of 2.5 becomes 3 and a Qty of 0.4 becomes 0, which then fails
        // the positivity check below. A Qty beyond the int range is not guarded before the cast.
        int qty = (int)Math.Floor(Qty.GetValueOrDefault() + 0.5);
        long unitMinor = (long)Math.Floor(UnitMinor.GetValueOrDefault() + 0.5);
        if (qty <= 0 || unitMinor <= 0)
        {
            return null;
        }

        return (qty, unitMinor);
    }

    /// <summary><see cref="Name"/> trimmed and clamped to 64 characters,
    /// <paramref name="fallback"/> when absent.</summary>
    public static string NameOf(OrderPackagingFee? p, string fallback)
    {
        string? name = p?.Name?.Trim();
        if (name is null || name.Length == 0)
        {
            return fallback;
        }

        // A name of exactly 64 characters is returned unchanged. Longer names keep their first 64
        // characters after trimming.
        return name.Length <= 64 ? name : name[..64];
    }
}

/// <summary>Corporate account linkage / redemption on a gift-cert order.
/// Nullable strings: JSON is permissive and an unknown writer
/// value must decode without error.</summary>
public sealed record OrderCorporate : WireModel
{
    public string? AccountId { get; set; }
    public string? ClientName { get; set; }
    public string? EmployeeName { get; set; }
    public double? RedeemedMinor { get; set; }
    public string? RedeemRef { get; set; }
    /// <summary>prepaid | postpaid, captured raw so unknown values
    /// pass through unchanged.</summary>
    public string? Billing { get; set; }
    public string? ReversedAt { get; set; }

    /// <summary>Redeemed minor still held — 0 once reversed: a reversal
    /// removes the amount rather than subtracting it.
    /// Whole currency minor units; 0 when absent / non-finite / non-positive.</summary>
    public long ActiveMinor
    {
        get
        {
            // The reversal marker is checked before the amount, so any non-blank ReversedAt yields
            // 0 even when RedeemedMinor is valid. The active total is dropped, not reduced by a
            // partial reversal.
            if (!string.IsNullOrWhiteSpace(ReversedAt))
            {
                return 0L;
            }

            if (!double.IsFinite(RedeemedMinor ?? double.NaN) || RedeemedMinor.GetValueOrDefault() <= 0)
            {
                return 0L;
            }

            return (long)Math.Floor(RedeemedMinor.GetValueOrDefault() + 0.5);
        }
    }

    /// <summary>True for a postpaid contract.</summary>
    public bool Postpaid => Billing == "postpaid";
}

/// <summary>Addon-level tax override (the addon <c>taxRule</c>).</summary>
public sealed record AddOnTaxRule(double Rate, string ApplyTo, string Label);
