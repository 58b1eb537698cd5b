using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Pos.Money;

/// <summary>
/// The categorisation a money-out may carry when recorded from the POS — the `category` + `counterparty` part of a movement body.
/// </summary>
/// <param name="SupplierName">Supplier name (display). Required in practice for a `supplier_payment`.</param>
/// <param name="DocNumber">Supplier invoice no. (denormalised onto the movement as `docNumber`).</param>
/// <param name="Category">Category — `supplier_payment` by default.</param>
/// <param name="SupplierId">Supplier id; pairs with `SupplierName` in the counterparty.</param>
public sealed record SupplierPayout(string? SupplierName = null, string? DocNumber = null, string? Category = SupplierPayout.SupplierCategory, string? SupplierId = null)
{
    /// <summary>The `counterparty` the POS sends with a supplier payout — `null` when there's nothing to report (no id and no name).</summary>
    public MovementCounterparty? Counterparty
    {
        get
        {
            // Id and name are trimmed separately and each blank becomes null, so " " and "" count
            // as absent; a counterparty is returned only when at least one part remains.
            var id = SupplierId?.Trim();
            string? id2;
            if (id is { Length: > 0 })
            {
                id2 = id;
            }
            else
            {
                id2 = null;
            }

            var name = SupplierName?.Trim();
            string? name2;
            if (name is { Length: > 0 })
            {
                name2 = name;
            }
            else
            {
                name2 = null;
            }

            if (id2 == null && name2 == null)
            {
                return null;
            }

            return new MovementCounterparty(id2, name2);
        }
    }

    /// <summary>The default `category` the POS sends with a supplier payout.</summary>
    public const string SupplierCategory = "supplier_payment";

    private const int MaxName = 120;
    private const int MaxDoc = 60;

    /// <summary>Write the categorisation onto an outgoing movement body: the category, the counterparty when there is one, and the trimmed document no. when given.</summary>
    public void WriteTo(JsonObject body)
    {
        // Category is always written, even when null, so the body carries an explicit JSON null
        // rather than omitting the key.
        body["category"] = Category;
        MovementCounterparty? cp = Counterparty;
        if (cp != null)
        {
            JsonObject node = new JsonObject();
            var cpId = cp.Id;
            // Only non-null parts are written, so a counterparty with just a name serialises as
            // {"name": ...} with no id key.
            if (cpId != null)
            {
                node["id"] = cpId;
            }

            var cpName = cp.Name;
            if (cpName != null)
            {
                node["name"] = cpName;
            }

            body["counterparty"] = node;
        }

        // A blank or whitespace-only document number leaves the key out of the body entirely,
        // rather than sending an empty string.
        var dn = DocNumber?.Trim();
        if (dn is { Length: > 0 })
        {
            body["docNumber"] = dn;
        }
    }

    /// <summary>Returns a copy of `m` carrying this categorisation: its category, counterparty and trimmed document no. (`null` when empty).</summary>
    public CashMovement ApplyTo(CashMovement m)
    {
        var dn = DocNumber?.Trim();
        // The document number uses the same rule as WriteTo, so the local copy matches what the
        // server is sent.
        return m with { Category = Category, Counterparty = Counterparty, DocNumber = dn is { Length: > 0 } ? dn : null };
    }

    /// <summary>Whitespace-collapsed, no-newline, length-clamped. Returns `null` for empty input.</summary>
    internal static string? OneLine(string? s, int max)
    {
        if (s == null)
        {
            return null;
        }

        // Control characters become spaces before collapsing, so a newline between words leaves
        // one space instead of joining them.
        string t = Regex.Replace(s, @"[\x00-\x1f\x7f]", " ");
        t = Regex.Replace(t, @"\s+", " ").Trim();
        if (t.Length > max)
        {
            // Trimming after the cut drops a trailing space left at the boundary; with max 5, "ab
            // cd ef" becomes "ab cd".
            t = t.Substring(0, max).Trim();
        }

        // Input that was only whitespace or control characters ends up empty here and returns
        // null.
        if (t.Length <= 0)
        {
            return null;
        }

        return t;
    }
}
