/*
 * Wraps injected GET/POST delegates to look up and pay school POS accounts, search students and
 * accounts, and resolve display names for one location. Lookup, payment and search build their
 * paths and parse replies through PosSchoolWire. Any failure other than cancellation is rethrown
 * as the exception built by SchoolApiException.From, while name resolution swallows failures and
 * falls back instead. Deps binds a location into lambdas for the search state machine.
 */
using System.Text.Json.Nodes;

namespace Garvora.Pos.Service.School;

/// Barcode/AP POS account-lookup dependencies against the Garvora Management
/// Service (`PosSchoolController`). `get`/`post` inject request execution so
/// tests and the host share one wire implementation.
public sealed class PosSchoolClient
{
    private readonly Func<string, CancellationToken, Task<JsonObject>> _get;
    private readonly Func<string, JsonObject, CancellationToken, Task<JsonObject>> _post;

    public PosSchoolClient(
        Func<string, CancellationToken, Task<JsonObject>> get,
        Func<string, JsonObject, CancellationToken, Task<JsonObject>> post)
    {
        // Both delegates are stored as given, and every request goes through them.
        _get = get;
        _post = post;
    }

    public async Task<IReadOnlyList<SchoolPosAccount>> LookupAsync(
        string locationId, string? number, string? accountId,
        CancellationToken ct = default)
    {
        try
        {
            // The lookup path carries both number and accountId, and either may be null.
            var root = await _get(
                PosSchoolWire.LookupPath(locationId, number, accountId), ct).ConfigureAwait(false);
            return PosSchoolWire.ParseAccounts(root);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { throw SchoolApiException.From(ex); }
    }

    public async Task<bool> PaymentAsync(
        string locationId, string accountId, JsonObject body, CancellationToken ct = default)
    {
        try
        {
            var root = await _post(
                PosSchoolWire.PaymentPath(locationId, accountId), body, ct).ConfigureAwait(false);
            // Yields true only when the reply holds "queued" as a JSON boolean true. A missing
            // key, a non-boolean value or false all give false rather than an error.
            return root["queued"] is JsonValue v && v.TryGetValue<bool>(out var q) && q;
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { throw SchoolApiException.From(ex); }
    }

    public async Task<(IReadOnlyList<SchoolStudentEntry> Students, IReadOnlyList<SchoolAccountEntry> Accounts)> SearchAsync(
        string locationId, string field, string value, CancellationToken ct = default)
    {
        try
        {
            // The body is a one-property object keyed by the caller's field name. For example,
            // field "number" with value "42" posts {"number":"42"}.
            var root = await _post(PosSchoolWire.SearchPath(locationId),
                new JsonObject { [field] = value }, ct).ConfigureAwait(false);
            return PosSchoolWire.ParseSearch(root);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { throw SchoolApiException.From(ex); }
    }

    public async Task<IReadOnlyDictionary<string, string>> ResolveNamesAsync(
        string locationId, IReadOnlyList<(string Text, string Account)> refs,
        CancellationToken ct = default)
    {
        // An empty refs list returns an empty map without making a request.
        if (refs.Count == 0) return new Dictionary<string, string>();
        // Tries "reveal" first. If that post or its parsing throws, the same refs are retried with
        // "masked". If both attempts fail, an empty map is returned, so callers cannot tell
        // failure from no matches.
        foreach (var reveal in new[] { "reveal", "masked" })
            try
            {
                return PosSchoolWire.ParseNames(
                    await _post("/pii/resolve", PosSchoolWire.PiiResolveBody(locationId, refs, reveal), ct)
                        .ConfigureAwait(false));
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { }
        return new Dictionary<string, string>();
    }

    /// IO-free dependency bundle for the shared mode state machine: lookup is
    /// always available; search and name resolution only when not restricted
    /// to number entry.
    public SchoolPosSearchDeps Deps(string locationId, bool numberOnly) => new(
        (n, ct) => LookupAsync(locationId, n, null, ct),
        numberOnly ? null : (f, v, ct) => SearchAsync(locationId, f, v, ct),
        numberOnly ? null : (refs, ct) => ResolveNamesAsync(locationId, refs, ct));
}
