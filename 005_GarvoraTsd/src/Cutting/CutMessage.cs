/*
 * Turns the result of a cutting post into one status message with a kind and an optional argument.
 * Outcome switches on the result variant and hands failures to Failure. Failure reads the error
 * body and tests its cases in a fixed order: forbidden, unknown product, plan reason, validation
 * field, then a generic code.
 */
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Cutting;

public enum CutMessageKind { Posted, NeedsNetwork, NotFound, Forbidden, Failed, Plan }

/// Single status message + error flag; <c>Arg</c>: qty/code or name of record
public sealed record CutMessage(CutMessageKind Kind, string? Arg = null)
    {
    /// blocked posting (everything except posted)
    public bool Error => Kind != CutMessageKind.Posted;
    }

/// Maps a posting result to a status message, see <see cref="Outcome"/>.
public static class CuttingText
    {
    /// <summary>
    /// A success reports how many documents were created as an invariant-culture count, so three
    /// doc ids give "3". Any variant other than Ok, Failed or Network lands in the default arm as
    /// "unauthorized".
    /// </summary>
    public static CutMessage Outcome(TsdApiResult<CutPostResult> r, Func<string, string>? nameOf = null) => r switch
        {
        TsdApiResult<CutPostResult>.Ok o => new CutMessage(CutMessageKind.Posted, o.Value.DocIds.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)),
        TsdApiResult<CutPostResult>.Failed f => Failure(f, nameOf),
        TsdApiResult<CutPostResult>.Network => new CutMessage(CutMessageKind.NeedsNetwork),
        _ => new CutMessage(CutMessageKind.Failed, "unauthorized")
        };

    static CutMessage Failure(TsdApiResult<CutPostResult>.Failed f, Func<string, string>? nameOf)
    {
        // A null body is parsed as an empty string.
        var body = TsdJson.ParseObject(f.Body ?? "");
        // This check runs first, so a 403 status wins even when the body also carries a productId
        // or reason.
        if (f.Status == 403 || f.Code is "forbidden" or "scope_forbidden" or "operation_disabled")
            return new CutMessage(CutMessageKind.Forbidden, f.Code);

        // The argument is the display name from nameOf when one is given, otherwise the raw
        // product id.
        if (f.Code == "not_found"
            && TsdJson.Str(body, "productId") is { } pid)
            return new CutMessage(CutMessageKind.NotFound, nameOf?.Invoke(pid) ?? pid);

        // Only reasons listed in CutErrors.All become Plan messages; any other reason falls
        // through.
        if (TsdJson.Str(body, "reason") is { } reason
            && CutErrors.All.Contains(reason))
            return new CutMessage(CutMessageKind.Plan, reason);

        // A validation failure with a field gives, for example, "validation: inputQty".
        if (f.Code == "validation"
            && TsdJson.Str(body, "field") is { } field)
            return new CutMessage(CutMessageKind.Failed, f.Code + ": " + field);

        return new CutMessage(CutMessageKind.Failed, f.Code);
        }
    }
