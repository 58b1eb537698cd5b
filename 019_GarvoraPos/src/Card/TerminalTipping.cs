using System.Text.Json.Nodes;

namespace Garvora.Pos.Card;

/// <summary>
/// How the cashier picks a tip on the terminal itself — ours or the device's own.
/// </summary>
public enum TerminalTippingMode
{
    /// <summary>The device decides for itself — to prompt or not is its own business, not ours.</summary>
    Auto,

    /// <summary>We tip: notips stays off, the cashier picks on the tipping prompt.</summary>
    On,

    /// <summary>No tip amount is known on the device; it may still take a card payment, just without tipping.</summary>
    Off
}

/// <summary>Reads a carved <c>terminal.tipping</c> value; missing or unrecognised reads as the vendor's word.</summary>
public static class TerminalTippingModes
{
    public static TerminalTippingMode Of(JsonNode? raw) => raw is JsonValue v
        ? v.GetValueKind() switch
        {
            System.Text.Json.JsonValueKind.True => TerminalTippingMode.On,
            System.Text.Json.JsonValueKind.String => v.GetValue<string>() switch
            {
                "on" => TerminalTippingMode.On,
                "off" => TerminalTippingMode.Off,
                _ => TerminalTippingMode.Auto
            },
            _ => TerminalTippingMode.Auto
        }
        : TerminalTippingMode.Auto;
}

/// <summary>The department's tipping arrangement — the MODE and the CUSTOM-AMOUNT switch.</summary>
/// <remarks>
/// <para>Percentages and Eligible aren't settings: the first is a preset list, the second is the day's own due.</para>
/// </remarks>
public sealed record ReaderTipSettings(
    TerminalTippingMode Mode = TerminalTippingMode.Auto,
    bool CustomAmount = false);

/// <summary>The tipping prompt a capture carries. <see cref="Percentages"/> empty is "use the device's own" — absent, not removed.</summary>
public sealed record TerminalTipPrompt(
    IReadOnlyList<int>? Percentages = null,
    long EligibleMinor = 0,
    bool CustomAmount = false)
{
    /// <summary>
    /// Null is normalised to an empty list, so Equals, GetHashCode and ToJson never see null.
    /// </summary>
    public IReadOnlyList<int> Percentages { get; init; } = Percentages ?? [];

    /// <summary>
    /// Record equality would compare list references, so percentages are compared element by
    /// element in order.
    /// </summary>
    public bool Equals(TerminalTipPrompt? other) =>
        other is not null
        && Percentages.SequenceEqual(other.Percentages)
        && EligibleMinor == other.EligibleMinor
        && CustomAmount == other.CustomAmount;

    public override int GetHashCode()
    {
        var h = new HashCode();
        foreach (var p in Percentages) h.Add(p);
        h.Add(EligibleMinor);
        h.Add(CustomAmount);
        return h.ToHashCode();
    }

    /// <summary>The wire object — array order stays the caller's word; the device sorts.</summary>
    public JsonObject ToJson()
    {
        var o = new JsonObject();
        if (Percentages.Count > 0)
            o["percentages"] = new JsonArray(Percentages.Select(p => (JsonNode)JsonValue.Create(p)!).ToArray());
        if (EligibleMinor > 0) o["eligibleMinor"] = EligibleMinor;
        if (CustomAmount) o["customAmount"] = true;
        return o;
    }
}

/// <summary>What the prompt turn tells the device; absence everywhere is the vendor's word.</summary>
public sealed record ReaderTipRequest(TerminalTipPrompt? Tipping = null, bool NoTipping = false)
{
    /// <summary>The device's own tip gesture.</summary>
    public static ReaderTipRequest VendorDefault { get; } = new();

    /// <summary>Cash takes the tip at the till, not on the device.</summary>
    public static ReaderTipRequest Off { get; } = new(NoTipping: true);

    /// <summary>The preset list when the carved Percentages entry is absent.</summary>
    public static IReadOnlyList<int> PresetFallback { get; } = [5, 10, 15];

    /// <summary>
    /// The tip request for a card capture, from the department's settings, the ticket's tip and the amounts due.
    /// </summary>
    /// <remarks>
    /// <para>The eligible amount goes out only when the subtotal is above zero and below the whole due. <see cref="PosCardCharge.JavaRound"/> rounds HALF_UP at .5.</para>
    /// </remarks>
    public static ReaderTipRequest For(ReaderTipSettings settings, IReadOnlyList<int> presets, double subtotal, double due, double ticketTip)
    {
        // Auto sends an empty request so that every choice stays with the device.
        if (settings.Mode == TerminalTippingMode.Auto) return VendorDefault;
        // An existing ticket tip, a due of zero or below, or a NaN due turns device tipping off,
        // so a tip is never taken twice and no prompt is sent for nothing.
        if (settings.Mode != TerminalTippingMode.On || ticketTip > 0 || !(due > 0)) return Off;

        // Presets outside 1 to 99 are dropped, and an empty list leaves percentages off the wire
        // so the device uses its own.
        var pc = presets.Where(p => p is >= 1 and <= 99).ToList();
        // Due is in major units and turns into minor units here, so 12.345 due gives 1234.5, which
        // rounds half up to 1235.
        var total = PosCardCharge.JavaRound(due * 100d);
        var gross = subtotal > 0 ? PosCardCharge.JavaRound(Math.Min(subtotal, due) * 100d) : 0;
        // The eligible amount is sent only when it is strictly between zero and the total, so a
        // subtotal covering the whole due sends no eligible amount, and 0 leaves eligibleMinor off
        // the wire.
        return new ReaderTipRequest(new TerminalTipPrompt(pc, gross >= 1 && gross < total ? gross : 0, settings.CustomAmount));
    }
}
