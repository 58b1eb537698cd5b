using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Money;

/// <summary>A donation round-up setup: which fund collects it, and the till
/// currency unit the charge is rounded up to. A fixed money unit, not a
/// percentage—two percent of a discounted bill would be an odd figure.</summary>
public sealed record DonationSettings(
    bool Enabled, string FundId, string FundName, int Step)
{
    /// <summary>
    /// Step 100 is the fallback whenever a configured step is missing or invalid.
    /// </summary>
    public static DonationSettings Empty { get; } = new(false, "", "", 100);
}

/// <summary>A donation added to an order, with the fund it goes to.</summary>
public sealed record DonationLine(double Amount, string FundId, string FundName)
{
    public JsonObject ToJson()
    {
        var node = new JsonObject { ["amount"] = Amount };
        // A null or empty fund id leaves the key out, but fundName is always written, even when
        // empty.
        if (!string.IsNullOrEmpty(FundId)) node["fundId"] = FundId;
        node["fundName"] = FundName;
        return node;
    }
}

/// <summary>The pay-screen settings, read fail-soft in one place: a missing or
/// malformed section falls back to its empty, switched-off form.</summary>
public sealed record PayOptionsSettings(
    IReadOnlyList<PosCustomTender> CustomTenders,
    ForeignCashSettings ForeignCash,
    DonationSettings Donation)
{
    public static PayOptionsSettings Empty { get; } = new(
        Array.Empty<PosCustomTender>(), ForeignCashSettings.Empty, DonationSettings.Empty);
    public CashRoundingSettings Rounding { get; init; } = CashRoundingSettings.Empty;

    public static PayOptionsSettings Of(JsonNode? settings)
    {
        if (settings == null) return Empty;
        // Each section is normalized on its own, so a bad one never blanks the others. No local
        // currency is passed, so ForeignCash.Usable is what drops the till's own currency.
        return new PayOptionsSettings(
            PosCustomTenders.Normalize(settings["customTenders"]),
            Garvora.Pos.Money.ForeignCash.Normalize(settings["foreignCash"]),
            PosDonation.Normalize(settings["donationRoundUp"])) { Rounding = PosCashRounding.Normalize(settings["cashRounding"]) };
    }
}
