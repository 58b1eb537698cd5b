namespace Garvora.Pos.Display;

using System.Text.Json.Nodes;

/// <summary>
/// The cash change result: how much the customer handed over and how much comes back.
/// </summary>
public sealed record CustomerScreenChange(CustomerScreenAmount Tendered, CustomerScreenAmount Change)
{
    /// <summary>
    /// The longest a label or figure is allowed to be.
    /// </summary>
    public const int TextMax = 40;

    /// <summary>
    /// Writes the result on one line, falling back to "Received" and "Change" when a label is empty.
    /// </summary>
    public string Line() => $"{(Tendered.Label.Length > 0 ? Tendered.Label : "Received")} {Tendered.Amount} · {(Change.Label.Length > 0 ? Change.Label : "Change")} {Change.Amount}";

    /// <summary>
    /// Parses the change result from the json {tendered,change} shape. <c>null</c> for anything that
    /// is not that shape.
    /// </summary>
    public static CustomerScreenChange Parse(JsonNode raw)
    {
        // Null, arrays and plain values all end up here, so a missing or malformed change field
        // gives null instead of throwing.
        if (raw is not JsonObject o) return null;

        // Both halves are required. Tendered without change, or the reverse, drops the whole
        // result rather than showing half a line.
        var t = CleanAmount(o["tendered"]);
        if (t == null) return null;

        var c = CleanAmount(o["change"]);
        if (c == null) return null;

        return new CustomerScreenChange(t, c);
    }

    /// <summary>
    /// A label from its template: the template with "{amount}" taken out, along with the separator and spaces
    /// left around it.
    /// </summary>
    public static string LabelOf(string template) => template.Replace("{amount}", "", System.StringComparison.Ordinal)
        .Trim()
        .TrimEnd(':', '：', ' ', '\u00a0')
        .Trim();

    /// <summary>
    /// Serializes this to the exact JSON shape <see cref="Parse"/> accepts.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["tendered"] = new JsonObject { ["label"] = Tendered.Label, ["amount"] = Tendered.Amount },
        ["change"] = new JsonObject { ["label"] = Change.Label, ["amount"] = Change.Amount }
    };

    /// <summary>
    /// Cleans one <c>{label,amount}</c> object. The amount is required; the label may come out as "".
    /// </summary>
    internal static CustomerScreenAmount CleanAmount(JsonNode n)
    {
        if (n is not JsonObject o) return null;

        var amount = CustomerScreenRules.CleanText(o["amount"], TextMax);
        // An amount that cleans to empty leaves nothing to show, so the pair is rejected.
        if (amount.Length == 0)
        {
            return null;
        }

        // The label may be empty because Line() then falls back to "Received" or "Change".
        return new CustomerScreenAmount(CustomerScreenRules.CleanText(o["label"], TextMax), amount);
    }
}
