using System.Text.Json.Nodes;

namespace Garvora.Pos.Hotel;

/// <summary>One board class's usage against its entitlement.</summary>
public sealed record MealSlot(string Meal, int Used, int Limit);

/// <summary>One folio's entitlement.</summary>
public sealed record MealPackageInfo(
    string Plan, int Guests, IReadOnlyList<MealSlot> Meals);

/// <summary>Every package entitlement for a day, keyed by folio.</summary>
public sealed record MealPackages(
    string Day, IReadOnlyDictionary<string, MealPackageInfo> ByFolio);

/// <summary>
/// The stamp an included meal line carries on the PMS. This is the same
/// document the quote and the orders service both stamp — <c>meal</c>,
/// <c>covers</c> and <c>day</c> — so the orders service's own allowance
/// check recognises a line the POS marked <c>price_floor</c>, and a
/// stamp typed in another caller's shape reads as no meal at all.
/// </summary>
public sealed record MealStamp(string Meal, int Covers, string Day)
{
    /// <summary>The stamp, in the shape the PMS stores on an order line.</summary>
    public JsonObject ToJson() => new()
    {
        ["meal"] = Meal, ["covers"] = Covers, ["day"] = Day,
    };
}

/// <summary>
/// The POS's own claim of a meal, recorded locally.
///
/// <para>
/// Stamping a line is immediate and remote; this is what marked it,
/// kept so the till can show the marking without asking the PMS.
/// <see cref="LineIds"/> records which lines the marking reached.
/// </para>
/// </summary>
public sealed record MealChoice(
    string Meal,
    int Covers,
    string Day,
    IReadOnlyList<string> LineIds)
{
    /// <summary>The stamp this claim puts on a line.</summary>
    public MealStamp Stamp => new(Meal, Covers, Day);
}

/// <summary>
/// One line of the hotel folio, reduced to what the till settles on.
///
/// <para>
/// <see cref="PriceFloor"/> is the one the whole board turns on: the
/// till reads it back from the PMS echo of what it wrote, so it is
/// authoritative and cannot drift.
/// </para>
/// </summary>
public sealed record MealLine(
    string LineId,
    string Name,
    double Quantity,
    double Gross,
    double Net,
    bool InPackage,
    bool Discounted,
    bool PriceFloor);
