/*
 * Carries a location's business settings as a WireModel record. The typed values are strings,
 * nullable booleans, a nullable double and the nested LocationPayments record. The rest are
 * JsonNode, kept as raw JSON trees whose shape this type neither checks nor interprets. ToString
 * frames the output of PrintMembers, which lets WireModel print its own members first and then
 * appends each property here in declaration order. Nothing is computed or validated here, and
 * every property is settable and may be null.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Linq;
using Garvora.Core.Json;

namespace Garvora.Core.Models;

/// <summary>Business-level settings of a location.</summary>
public sealed record LocationSettings : WireModel
{
    /// <summary>
    /// These three are free strings, and no format or code list is checked here.
    /// </summary>
    public string? Currency { get; set; }
    public string? DefaultLanguage { get; set; }
    public string? Country { get; set; }
    /// <summary><c>business_type</c> - e.g. <c>"restaurant"</c>.</summary>
    public string? BusinessType { get; set; }

    /// <summary>
    /// Nullable, so null and false are distinct states, and each reader must decide how null is
    /// treated.
    /// </summary>
    public bool? GuestOrdersBeforeAcceptance { get; set; }

    /// <summary>
    /// Being typed gives access to LocationPayments.HasEnabledOnlineProvider, which is true only
    /// when OnlineEnabled is true and at least one provider has Enabled true.
    /// </summary>
    public LocationPayments? Payments { get; set; }
    /// <summary>
    /// Kept as raw JSON, so whether it holds numbers, strings or another shape is left to whoever
    /// reads it.
    /// </summary>
    public JsonNode? SuggestedTipPercentages { get; set; }
    /// <summary>IANA time zone identifier, e.g. <c>"US/Eastern"</c>.</summary>
    public string? Timezone { get; set; }
    /// <summary>Automatic service charge toggle.</summary>
    public JsonNode? ServiceChargeEnabled { get; set; }
    /// <summary>Automatic service charge rate.</summary>
    public JsonNode? ServiceCharge { get; set; }
    /// <summary>When the regular automatic charge is applied.</summary>
    public JsonNode? ServiceChargeType { get; set; }
    /// <summary>Scheduled days for the regular service charge.</summary>
    public JsonNode? ServiceChargeSchedule { get; set; }
    /// <summary>Large-party fee toggle.</summary>
    public JsonNode? LargePartyFeeEnabled { get; set; }
    /// <summary>Minimum guest count that triggers the large-party fee.</summary>
    public JsonNode? LargePartyFeeMinGuests { get; set; }
    /// <summary>Percentage applied when the large-party fee fires.</summary>
    public JsonNode? LargePartyFeePercent { get; set; }
    /// <summary>Active promotions.</summary>
    public JsonNode? ScheduledDiscounts { get; set; }
    /// <summary>Store-level menu period overrides.</summary>
    public JsonNode? MenuPeriodOverride { get; set; }
    /// <summary>Order-type lane routing for POS mode.</summary>
    public JsonNode? PosOrderTypes { get; set; }
    /// <summary>Dual-pricing toggle.</summary>
    public bool? DualPricingEnabled { get; set; }
    /// <summary>Cash-payment discount percentage.</summary>
    public double? DualPricingPercent { get; set; }
    /// <summary>Commerce settings.</summary>
    public JsonNode? Commerce { get; set; }
    /// <summary>Tax enable toggle.</summary>
    public bool? TaxEnabled { get; set; }
    /// <summary>Sales tax rate.</summary>
    public JsonNode? TaxRate { get; set; }
    /// <summary>Which tax bucket to apply to.</summary>
    public string? TaxApplyTo { get; set; }
    /// <summary>Whether the shown price includes tax.</summary>
    public bool? TaxInclusive { get; set; }
    public string? TaxLabel { get; set; }
    /// <summary>
    /// Like the other JsonNode properties, these are carried through as untyped JSON.
    /// </summary>
    public JsonNode? CorporateFiscal { get; set; }
    public JsonNode? MenuDisplay { get; set; }

    /// <summary>
    /// Produces "LocationSettings { &lt;members&gt; }"; because PrintMembers returns true, the
    /// space before the closing brace is written.
    /// </summary>
    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("LocationSettings");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        // WireModel's members come first, and the comma separator is appended only when the base
        // reports it printed something.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("Currency = ");
        // Appending a null string or JsonNode adds nothing, leaving the label followed by an empty
        // value.
        builder.Append((object?)Currency);
        builder.Append(", DefaultLanguage = ");
        builder.Append((object?)DefaultLanguage);
        builder.Append(", Country = ");
        builder.Append((object?)Country);
        builder.Append(", BusinessType = ");
        builder.Append((object?)BusinessType);
        builder.Append(", GuestOrdersBeforeAcceptance = ");
        // Nullable bool ToString gives "True", "False", or an empty string for null.
        builder.Append(GuestOrdersBeforeAcceptance.ToString());
        builder.Append(", Payments = ");
        // Payments prints through its own ToString, nesting "LocationPayments { ... }" here; its
        // Providers dictionary shows only its type name.
        builder.Append((object?)Payments);
        builder.Append(", SuggestedTipPercentages = ");
        // JsonNode's ToString renders the node as text, with JSON for objects and arrays.
        builder.Append((object?)SuggestedTipPercentages);
        builder.Append(", Timezone = ");
        builder.Append((object?)Timezone);
        builder.Append(", ServiceChargeEnabled = ");
        builder.Append((object?)ServiceChargeEnabled);
        builder.Append(", ServiceCharge = ");
        builder.Append((object?)ServiceCharge);
        builder.Append(", ServiceChargeType = ");
        builder.Append((object?)ServiceChargeType);
        builder.Append(", ServiceChargeSchedule = ");
        builder.Append((object?)ServiceChargeSchedule);
        builder.Append(", LargePartyFeeEnabled = ");
        builder.Append((object?)LargePartyFeeEnabled);
        builder.Append(", LargePartyFeeMinGuests = ");
        builder.Append((object?)LargePartyFeeMinGuests);
        builder.Append(", LargePartyFeePercent = ");
        builder.Append((object?)LargePartyFeePercent);
        builder.Append(", ScheduledDiscounts = ");
        builder.Append((object?)ScheduledDiscounts);
        builder.Append(", MenuPeriodOverride = ");
        builder.Append((object?)MenuPeriodOverride);
        builder.Append(", PosOrderTypes = ");
        builder.Append((object?)PosOrderTypes);
        builder.Append(", DualPricingEnabled = ");
        builder.Append(DualPricingEnabled.ToString());
        builder.Append(", DualPricingPercent = ");
        // Double ToString uses the current culture, so 7.5 may print as "7,5" on some systems.
        builder.Append(DualPricingPercent.ToString());
        builder.Append(", Commerce = ");
        builder.Append((object?)Commerce);
        builder.Append(", TaxEnabled = ");
        builder.Append(TaxEnabled.ToString());
        builder.Append(", TaxRate = ");
        builder.Append((object?)TaxRate);
        builder.Append(", TaxApplyTo = ");
        builder.Append((object?)TaxApplyTo);
        builder.Append(", TaxInclusive = ");
        builder.Append(TaxInclusive.ToString());
        builder.Append(", TaxLabel = ");
        builder.Append((object?)TaxLabel);
        builder.Append(", CorporateFiscal = ");
        builder.Append((object?)CorporateFiscal);
        builder.Append(", MenuDisplay = ");
        builder.Append((object?)MenuDisplay);
        // This override writes its members unconditionally, and ToString relies on this true
        // result to add the trailing space.
        return true;
    }
}
