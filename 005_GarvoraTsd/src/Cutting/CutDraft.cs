using Garvora.Sync;

namespace Garvora.Tsd.Cutting;

/// <summary>One output line: product, quantity and – when priced by value – its cost share %.</summary>
/// <remarks>
/// <para>Quantity is in the output's own unit (Decision 111.3). <see cref="CostSharePct"/> is the
/// optional cost weight: with every line carrying one and summing to 100 the allocation is by value;
/// otherwise it is by weight. It is kept on the output so re-opening a draft reproduces the original
/// scheme instead of silently switching it.</para>
/// </remarks>
public sealed record CutOutput(string ProductId, string Name, string Unit, double Qty, double? CostSharePct = null);

/// <summary>Stable error codes returned by <see cref="CutDraft.Problem"/> and the endpoint's 400 bodies.</summary>
public static class CutErrors
{
    public const string NoInput = "no_input";
    public const string NoOutputs = "no_outputs";
    public const string BadQty = "bad_qty";
    public const string DuplicateOutput = "duplicate_output";
    public const string OutputIsInput = "output_is_input";
    public const string BadShare = "bad_share";
    public const string SharesNot100 = "shares_not_100";
    public const string NoPricedOutput = "no_priced_output";
    public const string OutputsExceedInput = "outputs_exceed_input";

    /// <summary>Every code, so a contract test can pin the parity with mobile i18n keys.</summary>
    public static IReadOnlyList<string> All { get; } = [
        NoInput, NoOutputs, BadQty, DuplicateOutput, OutputIsInput, BadShare, SharesNot100,
        NoPricedOutput, OutputsExceedInput];
}

/// <summary>Server view of a draft's totals; <see cref="Exceeds"/> marks a broken conservation invariant.</summary>
/// <remarks>
/// <para>The draft computes these itself (Decision 108.2 already - client totals are UI only), so a
/// quantity edit re-derives Loss on the server rather than the phone computing it locally.</para>
/// </remarks>
public sealed record CutTotals(double Input, double Outputs, double Loss, double LossPct)
{
    /// <summary>Outputs past the input: the load is broken and the document refuses to post.</summary>
    public bool Exceeds => Outputs > Input + CutDraft.Eps;
}

/// <summary>The operator's working copy of a cut - the PUT body, loaded back as-is on re-entry.</summary>
/// <remarks>
/// <para>Every transition returns a new draft, like the mobile sheet's setState: the endpoint is
/// stateless, the phone sends this document whole on every change, and a reload reconstructs it
/// with nothing but the cut-input history. <see cref="Edited"/> is the one presentational flag
/// that survives the round trip, so a deliberately customised output set is not silently rebuilt
/// from the template when its quantity changes.</para>
/// </remarks>
public sealed record CutDraft(
    string? InputProductId,
    string InputName,
    string InputUnit,
    double InputQty,
    string? TemplateId,
    IReadOnlyList<CutOutput> Outputs,
    string Note,
    bool Edited = false)
{
    /// <summary>The empty draft the picker shows before anything is selected.</summary>
    public static CutDraft Empty { get; } = new(null, "", "", 0, null, [], "");

    /// <summary>Tolerance for quantity comparisons.</summary>
    public const double Eps = 1e-6;

    /// <summary>Value equality, comparing the output lines element by element.</summary>
    public bool Equals(CutDraft? o)
        => o is not null
            && InputProductId == o.InputProductId
            && InputName == o.InputName
            && InputUnit == o.InputUnit
            && InputQty.Equals(o.InputQty)
            && TemplateId == o.TemplateId
            && Note == o.Note
            && Edited == o.Edited
            && Outputs.SequenceEqual(o.Outputs);

    /// <summary>
    /// Built only from fields that Equals also compares, so equal drafts hash alike; drafts whose
    /// lines differ but count the same simply collide.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(InputProductId, InputQty, TemplateId, Outputs.Count);

    /// <summary>Re-chosen or cleared input: everything dependent on it resets, exactly like handleInput.</summary>
    public CutDraft WithInput(string? productId, string name, string unit)
        => productId == InputProductId
            ? this
            : this with
            {
                InputProductId = productId,
                InputName = name,
                InputUnit = unit,
                TemplateId = null,
                Outputs = [],
                Edited = false,
            };

    /// <summary>Change the input quantity; an untouched default follows the yield along.</summary>
    public CutDraft WithInputQty(double qty, CutTemplate? template)
    {
        // Zero, negative and NaN quantities all become 0, which Problem reports as bad_qty.
        var q = qty > 0 ? Round6(qty) : 0;
        var d = this with { InputQty = q };
        // Only an unedited draft still on this template is rebuilt; once the operator edits a
        // line, a quantity change keeps the lines as they are.
        return template is not null && TemplateId == template.Id && !Edited ? d.Apply(template, null) : d;
    }

    /// <summary>New lines from a template's yields (Decision 111.3): qty = yieldPct% of the input.</summary>
    public CutDraft Apply(CutTemplate template, Func<string, CutProductInfo?>? info)
    {
        var old = Outputs;
        var outputs = template.Outputs.Select(o =>
        {
            // Keeps the name and unit of an earlier line for the same product when no live info is
            // given, so re-applying never blanks a known label.
            var prev = old.FirstOrDefault(x => x.ProductId == o.ProductId);
            var live = info?.Invoke(o.ProductId);
            return new CutOutput(
                o.ProductId,
                live?.Name ?? prev?.Name ?? o.ProductId,
                live?.Unit ?? prev?.Unit ?? InputUnit,
                Round6(InputQty * o.YieldPct / 100.0),
                o.CostSharePct);
        }).ToList();
        // Applying a recipe clears Edited, so later quantity changes scale these lines again.
        return this with { TemplateId = template.Id, Outputs = outputs, Edited = false };
    }

    /// <summary>The recipe off, current lines kept as a starting point – the catalogue stays usable.</summary>
    public CutDraft WithoutTemplate() => this with { TemplateId = null };

    /// <summary>Add to the same product instead of duplicating - re-scanning sums, as the scan view's cart does.</summary>
    public CutDraft AddOutput(string productId, string name, string unit, double qty)
    {
        // A rescan of a product already present sums into that line, so AddOutput never creates
        // duplicate product ids.
        var i = Outputs.ToList().FindIndex(o => o.ProductId == productId);
        if (i < 0)
        {
            return this with
            {
                Outputs = [.. Outputs, new CutOutput(productId, name, unit, Round6(qty))],
                Edited = true,
            };
        }
        var list = Outputs.ToList();
        // Both the old and the added quantity are rounded together, so repeated scans do not pile
        // up floating-point noise, e.g. 0.1 + 0.2 gives 0.3.
        list[i] = list[i] with { Qty = Round6(list[i].Qty + qty) };
        return this with { Outputs = list, Edited = true };
    }

    /// <summary>Set one output's quantity (0 until the scan points at the real weighed amount).</summary>
    public CutDraft SetOutputQty(string productId, double qty)
    {
        var q = qty > 0 ? Round6(qty) : 0;
        // A missing product or an unchanged quantity returns this same instance, so Edited is not
        // set by a no-op.
        if (Outputs.FirstOrDefault(o => o.ProductId == productId) is not { } out0 || out0.Qty.Equals(q))
        {
            return this;
        }
        return this with
        {
            Outputs = Outputs.Select(o => o.ProductId == productId ? o with { Qty = q } : o).ToList(),
            Edited = true,
        };
    }

    /// <summary>Set one output's cost weight; null switches the whole document back to by-weight.</summary>
    public CutDraft SetOutputShare(string productId, double? share)
    {
        // Same no-op rule as SetOutputQty: an unknown product or unchanged share leaves the draft
        // and Edited untouched.
        if (Outputs.FirstOrDefault(o => o.ProductId == productId) is not { } out0 || out0.CostSharePct == share)
        {
            return this;
        }
        return this with
        {
            Outputs = Outputs.Select(o => o.ProductId == productId ? o with { CostSharePct = share } : o).ToList(),
            Edited = true,
        };
    }

    public CutDraft RemoveOutput(string productId)
        => this with { Outputs = Outputs.Where(o => o.ProductId != productId).ToList(), Edited = true };

    /// <summary>True when one output is in the same unit as the input - only those take part in the summary.</summary>
    public bool SameUnit(CutOutput o) => string.Equals(o.Unit, InputUnit, StringComparison.Ordinal);

    /// <summary>Yield (%) of an output against the input - null when the units differ (Decision 111.3).</summary>
    public double? YieldPctOf(CutOutput o)
        => SameUnit(o) && InputQty > 0 ? Round2(o.Qty / InputQty * 100.0) : null;

    /// <summary>True when allocation is by weight - no output carries a value split.</summary>
    public bool ByWeight => Outputs.All(o => o.CostSharePct is null);

    /// <summary>The total-vs-total summary; outputs in another unit sit outside it, Eps absorbs rounding.</summary>
    public CutTotals Totals
    {
        get
        {
            var sum = Round6(Outputs.Where(SameUnit).Sum(o => o.Qty));
            // Loss can go negative when outputs exceed the input; Exceeds then flags it unless the
            // excess is within Eps.
            var loss = Round6(InputQty - sum);
            return new CutTotals(InputQty, sum, loss, InputQty > 0 ? Round2(loss / InputQty * 100.0) : 0);
        }
    }

    /// <summary>Per-output share % (0..100): by value when priced, else by the qty weight (Decision 111.3).</summary>
    /// <remarks>
    /// <para>Lines without a product are skipped. The value scheme counts an unset share as 0; the
    /// weight scheme ignores non-positive quantities and gives the last line the remainder so the
    /// shares sum to exactly 100 for the server (<c>sum=100 +-0,01</c>), matching <c>cutMath.js</c>.</para>
    /// </remarks>
    public IReadOnlyDictionary<string, double> Shares()
    {
        var valid = Outputs.Where(o => o.ProductId.Length > 0).ToList();
        var result = new Dictionary<string, double>(StringComparer.Ordinal);
        // A single line with a share switches the whole document to the value scheme; the other
        // lines then count as 0 instead of falling back to weight.
        if (valid.Any(o => o.CostSharePct is not null))
        {
            foreach (var o in valid)
            {
                result[o.ProductId] = o.CostSharePct ?? 0;
            }
            return result;
        }
        // Only positive quantities form the basis, so a zero or negative line cannot shrink the
        // others' shares, though it still gets a key and can receive the remainder.
        var basis = valid.Sum(o => o.Qty > 0 ? o.Qty : 0);
        // No positive quantity leaves the map empty, and Problem then reports shares_not_100
        // because the sum is 0.
        if (!(basis > 0))
        {
            return result;
        }
        var run = 0.0;
        for (var i = 0; i < valid.Count; i++)
        {
            // The last line takes the remainder rather than its own ratio, so rounding never
            // leaves the total off 100; e.g. three equal lines give 33.33, 33.33 and 33.34.
            var g = i == valid.Count - 1 ? Round2(100 - run) : Round2(valid[i].Qty / basis * 100);
            result[valid[i].ProductId] = g;
            run = Round2(run + g);
        }
        return result;
    }

    /// <summary>Null while postable, otherwise the first <see cref="CutErrors"/> code - the mobile's priority order.</summary>
    /// <remarks>
    /// <para>no-input → bad-qty → no-outputs → (per line) output-is-input → duplicate → bad-qty →
    /// bad-share → outputs-exceed → shares-not-100 → no-priced. The duplicate check cannot fire
    /// through the transition methods (AddOutput sums into the existing line); it stays so the rule is
    /// the mobile's and a posted document is checked the same way wherever it came from.</para>
    /// </remarks>
    public string? Problem()
    {
        if (InputProductId is null)
        {
            return CutErrors.NoInput;
        }
        // Written as a negated comparison so NaN is rejected as well as zero and negatives.
        if (!(InputQty > 0))
        {
            return CutErrors.BadQty;
        }
        if (Outputs.Count == 0)
        {
            return CutErrors.NoOutputs;
        }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var o in Outputs)
        {
            // Checked before the duplicate test, so an output repeating the input reports
            // output_is_input, never duplicate_output.
            if (o.ProductId == InputProductId)
            {
                return CutErrors.OutputIsInput;
            }
            if (!seen.Add(o.ProductId))
            {
                return CutErrors.DuplicateOutput;
            }
            if (!(o.Qty > 0))
            {
                return CutErrors.BadQty;
            }
            // NaN fails every comparison, so it needs its own test or it would pass the range
            // check.
            if (o.CostSharePct is { } s && (double.IsNaN(s) || s < 0 || s > 100))
            {
                return CutErrors.BadShare;
            }
        }
        // Only same-unit outputs enter the totals, so outputs in another unit can never trigger
        // outputs_exceed_input.
        if (Totals.Exceeds)
        {
            return CutErrors.OutputsExceedInput;
        }
        var shares = Shares();
        // The tolerance of 0.01 matches Round2, so value shares typed to two decimals pass when
        // they reach 100 within one hundredth.
        if (Math.Abs(shares.Values.Sum() - 100) > 0.01)
        {
            return CutErrors.SharesNot100;
        }
        // Shares can sum to 100 yet all be zero only if no value is positive, so this check can
        // only fire when the sum check has passed.
        return shares.Values.Any(v => v > 0) ? null : CutErrors.NoPricedOutput;
    }

    /// <summary>True once the cut can be posted - the server revalidates whatever the client sent.</summary>
    public bool CanPost => Problem() is null;

    /// <summary>
    /// Rounds to six decimals, e.g. 1.23456789 becomes 1.234568; every stored quantity goes through
    /// this so equality checks stay stable.
    /// </summary>
    public static double Round6(double v) => Math.Round(v * 1e6) / 1e6;
    private static double Round2(double v) => Math.Round(v * 100) / 100;
}
