namespace Garvora.Pos.Catalog;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Effective value of every managed behaviour flag, defaults baked in. A flag
/// takes what the customer picked, else <c>false</c>; the exceptions default
/// <c>true</c> so a lean shop gets the advisors and pickers it has always had
/// without ticking anything.
/// </summary>
public sealed class PosScreenFlags
{
    private readonly IReadOnlyDictionary<string, JsonValue> _values;

    public PosScreenFlags(IReadOnlyDictionary<string, JsonValue>? values = null)
    {
        _values = values ?? new Dictionary<string, JsonValue>();
    }

    /// <summary>
    /// Defaults for every flag the picker knows, computed once.
    /// </summary>
    public static IReadOnlyDictionary<string, bool> Defaults { get; } =
        new Dictionary<string, bool>(StringComparer.Ordinal)
        {
            ["showCategoryStrip"] = true,
            ["showSearch"] = true,
            ["showScanButton"] = true,
            ["showKeypadButton"] = true,
            ["showHardwareButton"] = true,
            ["showArrangeButton"] = true,
            ["showOpenOrders"] = true,
            ["showServiceModeToggle"] = true,
            ["showTablePicker"] = true,
            ["showOrderTypeToggle"] = true,
            ["showShiftChip"] = true,
            ["showShiftTasks"] = true,
            ["showTips"] = true,
            ["showDiscounts"] = true,
            ["showOrderNote"] = true,
            ["showClock"] = false,
            ["showHallPanel"] = true,
            ["showQuickMenu"] = false,
            ["showCodeNumpad"] = false,
            ["showRepeatButton"] = false,
            ["showGuestCount"] = false,
            ["showGuestAssign"] = false,
            ["showLineNotes"] = false,
            ["markSentLines"] = false,
            ["showQuickCash"] = false,
            ["upsellHints"] = true,
            ["fastCheckout"] = false,
            ["showCustomerContext"] = false,
            ["showCreditAvailable"] = false,
            ["showBirthdayOffer"] = false,
            ["showReceiptContact"] = false,
            ["showScheduleChip"] = false,
            ["showTableTimer"] = false,
            ["showTenderShortcuts"] = false,
            ["showForeignCash"] = false,
            ["showDonationRoundUp"] = false,
        };

    /// <summary>
    /// Whether an element shows: an optional element never does, an
    /// unflagged element always does. A flag with
    /// <see cref="PosScreenElement.FlagOn"/> shows only if the customer picked
    /// that string value; any other flag shows if its boolean value is
    /// <c>true</c>, else if its <see cref="Defaults"/> entry is <c>true</c>.
    /// A flag missing from <see cref="Defaults"/> falls back to <c>false</c>.
    /// </summary>
    public bool On(PosScreenElement el)
    {
        // An element marked optional is off whatever the stored flags say, even one whose flag
        // defaults to true.
        if (el.Optional)
        {
            return false;
        }

        var flag = el.Flag;
        if (flag is null)
        {
            return true;
        }

        // A key that was never stored reads as null here, which sends boolean flags to their
        // default and string flags to false.
        var value = _values.GetValueOrDefault(flag);
        if (el.FlagOn is not null)
        {
            // A string flag matches only the exact value, compared ordinally; a boolean or number
            // stored under it never shows the element.
            return value is not null
                && value.GetValueKind() == JsonValueKind.String
                && value.GetValue<string>() == el.FlagOn;
        }

        // A stored true or false overrides the default; a string, number or null under a boolean
        // flag falls back to the default as if absent.
        return value?.GetValueKind() switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => Defaults.GetValueOrDefault(flag),
        };
    }

    /// <summary>
    /// Copies of the appearance object's values under the catalog's flag
    /// keys. Absent input yields no values; members that are not JSON values
    /// are dropped and fall back to <see cref="Defaults"/> per element.
    /// </summary>
    public static PosScreenFlags Of(JsonObject? appearance)
    {
        if (appearance is null)
        {
            return new(null);
        }

        // Only keys some catalog element uses as its flag are kept, so unrelated appearance
        // settings never reach equality or lookup.
        var knownKeys = PosScreenCatalog.Elements
            .Select(e => e.Flag)
            .OfType<string>()
            .ToHashSet(StringComparer.Ordinal);
        var values = new Dictionary<string, JsonValue>(StringComparer.Ordinal);
        foreach (var (key, node) in appearance)
        {
            if (knownKeys.Contains(key) && node is JsonValue value)
            {
                // Cloning detaches the value from its parent object, so later edits to the
                // appearance object do not change this instance.
                values[key] = (JsonValue)value.DeepClone();
            }
        }

        return new(values);
    }

    // Stable identity for equality: sorted key-wise rendering of the source
    // values, so two instances over the same JsonObject compare equal.
    private string Key() => string.Join(";",
        _values.OrderBy(kv => kv.Key, StringComparer.Ordinal)
               .Select(kv => kv.Key + "=" + kv.Value.ToJsonString()));

    /// <summary>
    /// Equality is by rendered contents, so two instances built from separate but equal JSON
    /// compare equal.
    /// </summary>
    public override bool Equals(object? obj) =>
        obj is PosScreenFlags other && other.Key() == Key();

    public override int GetHashCode() => Key().GetHashCode(StringComparison.Ordinal);
}
