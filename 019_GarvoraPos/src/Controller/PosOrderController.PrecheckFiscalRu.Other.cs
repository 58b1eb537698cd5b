/*
 * Supports the fiscal-first other-half step. These helpers read the target method from a pending
 * sale, label methods, fill the ask and done templates, and turn a thrown correction call into a
 * failed outcome.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Pos.Money.FiscalFirst;
using Garvora.Pos.Money.PaymentAdjust;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
    public static string? FiscalFirstOtherHalf(FiscalFirstPending p)
    {
        // Null when the sale is missing or the other-half entry is not a JSON object.
        if (p.Sale?[OtherHalfKey] is not JsonObject pair)
            return null;
        // A "to" that is absent or not a string value also gives null.
        return pair["to"] is JsonValue v && v.TryGetValue<string>(out var to) ? to : null;
    }

    /// <summary>
    /// The method's label: card, else cash.
    /// </summary>
    public string FiscalFirstMethodLabel(string method)
        => method == "card" ? FiscalFirstT.MethodCard : FiscalFirstT.MethodCash;

    /// <summary>
    /// The amount uses two invariant decimals, so 7.5 fills in as "7.50" under any locale.
    /// </summary>
    public string FiscalFirstOtherAsk(FiscalFirstPending p, string to)
        => PosFiscalFirstTexts.Fill(FiscalFirstT.OtherAsk, [
            ("from", FiscalFirstMethodLabel(p.Method)),
            ("to", FiscalFirstMethodLabel(to)),
            ("amount", p.Amount.ToString("0.00", CultureInfo.InvariantCulture))]);

    private static async Task<AdjustCorrectionOutcome> CorrectionOrFailAsync(
        Func<JsonObject, CancellationToken, Task<AdjustCorrectionOutcome>> correction,
        JsonObject body,
        CancellationToken ct)
    {
        // Cancellation still propagates. Any other exception becomes an uncommitted outcome
        // carrying its message, so callers always get an outcome instead of an exception.
        try { return await correction(body, ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // A failed call is an uncommitted outcome carrying the error.
            return new AdjustCorrectionOutcome(false, null, e.Message, false);
        }
    }

    /// <summary>The done line, naming the pending's method.</summary>
    public string FiscalFirstOtherDone(FiscalFirstPending p)
        => PosFiscalFirstTexts.Fill(FiscalFirstT.OtherDone, [
            ("method", FiscalFirstMethodLabel(p.Method))]);
}
