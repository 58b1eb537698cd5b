using System.Text;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Card;

/// <summary>
/// What the reader's own screen is allowed to offer: the percentage buttons and the optional
/// free-amount key.
/// </summary>
/// <param name="Percentages">The tip buttons: whole percentages.</param>
/// <param name="EligibleMinor">
/// How much of the order a percentage applies to. Left at <c>0</c>, it is not sent.
/// </param>
/// <param name="CustomAmount">Whether to show the free-amount key.</param>
public sealed record TerminalTipPrompt(
    IReadOnlyList<int>? Percentages = null,
    long EligibleMinor = 0,
    bool CustomAmount = false)
{
    /// <summary>
    /// The positional parameter is replaced here so a null list becomes empty. Everything below can
    /// then read Percentages without a null check.
    /// </summary>
    public IReadOnlyList<int> Percentages { get; init; } = Percentages ?? [];

    /// <summary>The reader's capability body (<c>tipping</c>).</summary>
    public JsonObject ToJson()
    {
        var o = new JsonObject();
        // An empty list leaves the key out rather than sending an empty array.
        if (Percentages.Count > 0)
            o["percentages"] = new JsonArray(Percentages.Select(p => (JsonNode)JsonValue.Create(p)!).ToArray());
        // Zero, and any negative value, are never written.
        if (EligibleMinor > 0) o["eligibleMinor"] = (JsonNode)EligibleMinor;
        if (CustomAmount) o["customAmount"] = true;
        return o;
    }

    /// <summary>Two prompts are equal when they offer the same buttons in the same order.</summary>
    public bool Equals(TerminalTipPrompt? other)
        => other is not null
           && Percentages.SequenceEqual(other.Percentages)
           && EligibleMinor == other.EligibleMinor
           && CustomAmount == other.CustomAmount;

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        // Each element is hashed in order, so sequences that are equal under Equals hash alike.
        foreach (var p in Percentages) hash.Add(p);
        hash.Add(EligibleMinor);
        hash.Add(CustomAmount);
        return hash.ToHashCode();
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        var s = new StringBuilder();
        s.Append(nameof(TerminalTipPrompt)).Append(" { ");
        // PrintMembers returns true only when it wrote members. With none, the result is
        // "TerminalTipPrompt { }".
        if (PrintMembers(s)) s.Append(' ');
        s.Append('}');
        return s.ToString();
    }
}

/// <summary>
/// The ways a cashier can decide how the reader offers a tip on a card sale.
/// </summary>
/// <remarks>
/// <b>The default carries no tipping capability</b>, so the reader keeps whatever the operator
/// has configured on the device.
/// </remarks>
public sealed record ReaderTipRequest(TerminalTipPrompt? Tipping = null, bool NoTipping = false)
{
    /// <summary>Nothing asked for — the reader's own policy applies.</summary>
    public static ReaderTipRequest VendorDefault { get; } = new();

    /// <summary>Decline the reader's prompt outright.</summary>
    public static ReaderTipRequest Off { get; } = new(NoTipping: true);

    /// <summary>The prompt, from the operator's settings and the ticket's own tip.</summary>
    public static ReaderTipRequest For(
        ReaderTipSettings settings, IReadOnlyList<int> presets, double subtotal, double due, double ticketTip)
    {
        if (settings.Mode == TerminalTippingMode.VendorDefault) return VendorDefault;

        // A tip already on the ticket, or nothing left to tip on, means no reader prompt.
        if (settings.Mode != TerminalTippingMode.On || ticketTip > 0 || due <= 0) return Off;

        // Presets outside 1–99 are dropped. If none are left, the prompt carries no percentages
        // key.
        var usable = presets.Where(p => p is >= 1 and <= 99).ToList();
        var dueMinor = PosCardCharge.JavaRound(due * 100d);
        // For example, due 20.00 and subtotal 15.00 give 1500, which is sent. Subtotal 25.00 caps
        // at due, giving 2000, which is not below 2000 and so is left out.
        var eligible = subtotal > 0
            ? PosCardCharge.JavaRound(Math.Min(subtotal, due) * 100d)
            : 0;
        // 0 leaves the eligible amount out of the prompt.
        return new ReaderTipRequest(new TerminalTipPrompt(usable, eligible >= 1 && eligible < dueMinor ? eligible : 0,
            settings.CustomAmount));
    }

    /// <summary>The three per cent presets a fresh install starts from.</summary>
    public static IReadOnlyList<int> PresetFallback { get; } = [5, 10, 15];
}
