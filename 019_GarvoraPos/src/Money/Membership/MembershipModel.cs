using System.Globalization;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Money.Membership;

/// <summary>A pass/product price the cashier sells. Shape of one membership-plan
/// item from the server.</summary>
public sealed record MembershipPlan(
    string Id,
    string Name,
    string Kind,
    string Currency,
    long PriceMinor,
    bool Active = true,
    int? VisitsTotal = null,
    long? GrantBalanceMinor = null,
    int? ValidityDays = null)
{
    public static MembershipPlan? Of(JsonObject? o)
    {
        // An item without an id yields null, so the caller can skip it.
        if (o is null || MoneyApi.Str(o, "id") is not { } id) return null;
        // A missing, fractional or non-finite price becomes -1 instead of a rounded guess; 1250
        // stays 1250, while 1250.5 gives -1.
        double? p = MoneyApi.Num(o["priceMinor"]);
        // Only an explicit false marks a plan inactive; a missing flag leaves it active, and a
        // missing name falls back to the id.
        return new MembershipPlan(
            Id: id,
            Name: MoneyApi.Str(o, "name") ?? id,
            Kind: MoneyApi.Str(o, "kind") ?? string.Empty,
            Currency: MoneyApi.Str(o, "currency"),
            PriceMinor: p is double d && double.IsFinite(d) && d == Math.Floor(d) ? (long)d : -1,
            Active: MoneyApi.Bool(o, "active") != false,
            VisitsTotal: MoneyApi.Long(o, "visitsTotal") is { } v ? (int)v : null,
            GrantBalanceMinor: MoneyApi.Long(o, "grantBalanceMinor"),
            ValidityDays: MoneyApi.Long(o, "validityDays") is { } vd ? (int)vd : null);
    }
}

/// <summary>The sale tender the cashier picked. Cash/card are one-tap; a split
/// also sends the cash part.</summary>
public sealed record MembershipSaleTender(string Kind, long CashMinor = 0)
{
    public static MembershipSaleTender Cash { get; } = new("cash");
    public static MembershipSaleTender Card { get; } = new("card");
    public static MembershipSaleTender Split(long cashMinor) => new("split", cashMinor);

    /// <summary>
    /// Invariant culture keeps the cash amount as plain JSON digits whatever the till's locale,
    /// e.g. Split(1500) gives {"kind":"split","cashMinor":1500}.
    /// </summary>
    public string Json() => Kind == "split"
        ? "{\"kind\":\"split\",\"cashMinor\":" + CashMinor.ToString(CultureInfo.InvariantCulture) + "}"
        : "{\"kind\":\"" + Kind + "\"}";
}

/// <summary>The reviewed issue payload.</summary>
public sealed record MembershipSaleDraft(
    string PlanId,
    string PlanName,
    long PriceMinor,
    long PlanPriceMinor,
    string CustomerName,
    string CustomerPhone,
    MembershipSaleTender Tender);

/// <summary>The issued membership; <see cref="Code"/> is the QR payload.</summary>
public sealed record IssuedMembership(string MembershipId, string Code, string Last4, string ExpiresAt, bool Duplicate);

public sealed record MembershipSaleSplit(long CashMinor, long CardMinor)
{
    /// <summary>
    /// For example, 700 cash plus 500 card totals 1200.
    /// </summary>
    public long TotalMinor => CashMinor + CardMinor;
}

/// <summary>A typed membership-API rejection; <see cref="Code"/> is the stable
/// machine code the UI branches on.</summary>
public sealed class MembershipApiException(string code) : Exception(code)
{
    public string Code { get; } = code;
}
