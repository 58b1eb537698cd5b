using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Pos.Service.School;

/// <summary>
/// Pure wire helpers for the school POS surface: request/response JSON <b>shapes</b> and the contact-search
/// query <b>plan</b>. The platform services drive a page-scoped client with these.
///
/// Lookup/payment bodies and responses carry minor units as JSON numbers; contact fields are PII-REF
/// objects {"$pii","class"}. Student names resolve to clear text via {fieldSet:list, purposeId:
/// school.student}.
/// </summary>
public static partial class PosSchoolWire
{
    /// <summary>Families returned per contact search (ranked by debt desc, then server order).</summary>
    public const int MaxFamilies = 4;

    /// <summary>Surname as printed = up to 3 words taken as extra search terms.</summary>
    public const int SurnameWordsMax = 3;

    /// <summary>The PII broker path used to resolve contact refs.</summary>
    public const string PiiResolvePath = "/pii/resolve";

    static string Q(string s) => Uri.EscapeDataString(s);

    /// <summary>
    /// Number and accountId are omitted when null or empty; every value is escaped so "&amp;" or
    /// "=" cannot split the query.
    /// </summary>
    public static string LookupPath(string locationId, string? number, string? accountId) =>
        $"/admin/school/pos/lookup?locationId={Q(locationId)}{(number is { Length: > 0 } n ? $"&number={Q(n)}" : "")}{(accountId is { Length: > 0 } a ? $"&accountId={Q(a)}" : "")}";

    /// <summary>POST target for kind=payment. Invoices live under an account, so the account id is on the
    /// path; <c>locationId</c> rides the query.</summary>
    public static string PaymentPath(string locationId, string accountId) =>
        $"/admin/school/accounts/{Q(accountId)}/pos-payment?locationId={Q(locationId)}";

    /// <summary>Fallback name search: GET /admin/school/students/search?locationId.</summary>
    public static string SearchPath(string locationId) =>
        $"/admin/school/students/search?locationId={Q(locationId)}";

    /// <summary>Body for a POS payment. <c>invoiceId</c> and <c>paymentEntryId</c> are only written when
    /// non-empty.</summary>
    public static JsonObject PaymentBody(string kind, string opId, long amountMinor,
        string? invoiceId, string? paymentEntryId, string fiscal)
    {
        var body = new JsonObject
        {
            ["kind"] = kind,
            ["opId"] = opId,
            ["amountMinor"] = amountMinor,
        };
        if (!string.IsNullOrEmpty(invoiceId)) body["invoiceId"] = invoiceId;
        if (!string.IsNullOrEmpty(paymentEntryId)) body["paymentEntryId"] = paymentEntryId;
        // Fiscal is always written, after the optional ids.
        body["fiscal"] = fiscal;
        return body;
    }

    /// <summary>Resolve a set of PII refs to clear text under the school purpose (identity step of
    /// contact-name search).</summary>
    public static JsonObject PiiResolveBody(string locationId,
        IReadOnlyList<(string PiiRef, string PiiClass)> refs, string mode) =>
        new()
        {
            ["refs"] = new JsonArray(refs.Select(r => (JsonNode)new JsonObject
                { ["$pii"] = r.PiiRef, ["class"] = r.PiiClass }).ToArray()),
            ["businessObjectId"] = locationId,
            ["fieldSet"] = "list",
            ["mode"] = mode,
            ["locationId"] = locationId,
            ["purposeId"] = "school.student",
        };

    /// <summary>Resolve-by-refs response → ref → displayable full name from
    /// <c>items[].resolved.fields.fullName</c>; the ref is read from <c>$pii</c> or <c>ref.$pii</c>.
    /// Items without a ref or a name are omitted.</summary>
    public static IReadOnlyDictionary<string, string> ParseNames(JsonObject res)
    {
        var m = new Dictionary<string, string>(StringComparer.Ordinal);
        // A null response or a missing array yields an empty result.
        var items = res?["items"] as JsonArray ?? [];
        foreach (var i in items.OfType<JsonObject>())
        {
            // A top-level $pii takes precedence over ref.$pii.
            var key = Str(i, "$pii") ?? Str(i["ref"] as JsonObject, "$pii");
            if (key is null) continue;
            var full = Str((i["resolved"] as JsonObject)?["fields"] as JsonObject, "fullName");
            var name = full?.Trim();
            // Whitespace-only names are dropped, and a repeated ref keeps the last name.
            if (!string.IsNullOrEmpty(name)) m[key] = name;
        }
        return m;
    }

    // long-or-float → long. NaN/∞ → null (⇒ 0). Integers are exact; only a genuine float is rounded.
    internal static long? LongOf(System.Text.Json.Nodes.JsonNode? n)
    {
        if (n is not System.Text.Json.Nodes.JsonValue v) return null;
        if (v.TryGetValue<long>(out var l)) return l;
        // Math.Round rounds midpoints to even, so 1234.5 becomes 1234 and 1235.5 becomes 1236.
        if (v.TryGetValue<double>(out var d)) return double.IsFinite(d) ? (long)Math.Round(d) : null;
        return null;
    }

    /// <summary>
    /// Empty strings are treated as absent, so every ?? default also covers "".
    /// </summary>
    static string? Str(JsonObject? o, string k) => o?[k] is JsonValue v && v.TryGetValue<string>(out var s)
        ? (s.Length > 0 ? s : null) : null;

    static long L(JsonObject? o, string k) => LongOf(o?[k]) ?? 0L;

    /// <summary>Lookup/payment response → accounts. Tolerant decode; arrays missing ⇒ empty.</summary>
    public static IReadOnlyList<SchoolPosAccount> ParseAccounts(JsonObject res)
    {
        var accounts = new List<SchoolPosAccount>();
        var items = res?["accounts"] as JsonArray ?? [];
        foreach (var a in items.OfType<JsonObject>())
        {
            // Accounts without an id are skipped.
            if (Str(a, "id") is not { } id) continue;
            var invoices = new List<SchoolPosInvoice>();
            var invs = a["invoices"] as JsonArray ?? [];
            // Invoices without an id are skipped. Status defaults to "issued", and overdue is true
            // only for a JSON boolean true.
            foreach (var i in invs.OfType<JsonObject>().Where(i => Str(i, "id") != null))
                invoices.Add(new SchoolPosInvoice(
                    Str(i, "id")!, Str(i, "number") ?? "", Str(i, "kind") ?? "", Str(i, "status") ?? "issued",
                    Str(i, "period"), L(i, "totalMinor"), L(i, "paidMinor"), L(i, "remainingMinor"),
                    i["overdue"] is JsonValue od && od.TryGetValue<bool>(out var ov) && ov));
            // When the payments array is absent, this is null rather than an empty list.
            var payments = (a["payments"] as JsonArray)?.OfType<JsonObject>().Where(p => Str(p, "entryId") != null)
                .Select(p => new SchoolPosPayment(Str(p, "entryId"), Str(p, "at") ?? "", L(p, "amountMinor"),
                    L(p, "refundableMinor"), Str(p, "orderId"), Str(p, "invoiceId"))).ToList();
            var debt = a["debt"] as JsonObject;
            accounts.Add(new SchoolPosAccount(
                id, Str(a, "label") ?? id, Str(a, "currency") ?? "", L(a, "balanceMinor"),
                debt?["overLimit"] is JsonValue ol && ol.TryGetValue<bool>(out var over) && over,
                invoices, payments, Str(a, "matchedInvoiceId"), Str(a, "matchedStatus")));
        }
        return accounts;
    }

    /// <summary>Fallback search response → (students, accounts). <c>students[]</c> rows carry
    /// <c>accountId</c> and the contact's PII ref and class (resolved separately).</summary>
    public static (IReadOnlyList<SchoolStudentEntry> Students, IReadOnlyList<SchoolAccountEntry> Accounts)
        ParseSearch(JsonObject res)
    {
        var students = (res?["students"] as JsonArray ?? [])
            .OfType<JsonObject>().Where(s => Str(s, "id") != null)
            .Select(s =>
            {
                var c = s["contact"] as JsonObject;
                // A missing accountId becomes "", and Compose skips such students.
                return new SchoolStudentEntry(
                    Str(s, "id")!, Str(s, "label") ?? "", Str(s, "status") ?? "", Str(s, "accountId") ?? "",
                    L(s, "balanceMinor"), Str(c, "$pii"), Str(c, "class"));
            }).ToList();
        var accounts = (res?["accounts"] as JsonArray ?? [])
            .OfType<JsonObject>().Where(a => Str(a, "id") != null)
            .Select(a => new SchoolAccountEntry(Str(a, "id")!, Str(a, "label") ?? "", L(a, "balanceMinor"),
                Str(a, "currency") ?? "")).ToList();
        return (students, accounts);
    }

    /// <summary>E.164-ish normalize for a phone contact search: digits only, prefixed with <c>+</c>;
    /// 7-15 digits else null.</summary>
    public static string? SearchPhone(string? raw)
    {
        var digits = new string((raw ?? "").Where(char.IsAsciiDigit).ToArray());
        // Example: "01 23 45 67" has 8 digits and becomes "+01234567".
        return digits.Length is >= 7 and <= 15 ? "+" + digits : null;
    }

    /// <summary>Phone-like = digits and phone punctuation only ([+\d\s().-], no letters).</summary>
    [GeneratedRegex(@"^[+\d\s().-]+$")]
    private static partial Regex PhoneLike();

    /// <summary>Plan a contact search from the raw (max 64) text: <c>@</c> → email / phone-like → number
    /// plus phone when it normalizes / has a digit → number only / else surname (full text plus up to
    /// <see cref="SurnameWordsMax"/> words of ≥2 letters) → blank ⇒ null.</summary>
    public static SchoolPosQueryPlan? Plan(string? raw)
    {
        var trimmed = (raw ?? "").Trim();
        if (trimmed.Length > 64) trimmed = trimmed[..64];
        if (trimmed.Length == 0) return null;
        // Any '@' makes the query an email search, even if it is otherwise phone-like.
        if (trimmed.Contains('@')) return new SchoolPosQueryPlan(null, "email", [trimmed]);
        if (PhoneLike().IsMatch(trimmed))
        {
            var phone = SearchPhone(trimmed);
            // Phone-like text without 7-15 digits, e.g. "12-34", falls back to a number lookup
            // only.
            return phone is null ? new SchoolPosQueryPlan(trimmed, null, []) : new SchoolPosQueryPlan(trimmed, "phone", [phone]);
        }
        // Contains a digit but not phone-like (e.g. "CN13-2"): only a number lookup.
        if (trimmed.Any(char.IsDigit)) return new SchoolPosQueryPlan(trimmed, null, []);
        var words = trimmed
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Count(char.IsLetter) >= 2).ToList();
        var terms = new List<string> { trimmed };
        // Single-word input searches only the full text. "van der Berg" gives the full text, then
        // "van", "der", "Berg".
        if (words.Count > 1) terms.AddRange(words.Take(SurnameWordsMax));
        // Distinct drops a repeated word, e.g. "Lee Lee" gives only the full text and "Lee".
        return new SchoolPosQueryPlan(null, "surname", terms.Distinct(StringComparer.Ordinal).ToList());
    }

    // status order: active, trial, lead, paused, alumni, dropped; unknown last.
    static int StatusOrder(string s) => s switch { "active" => 0, "trial" => 1, "lead" => 2, "paused" => 3, "alumni" => 4, "dropped" => 5, _ => 9 };

    /// <summary>Compose account rows and student hits into families (students grouped by account; names
    /// resolved via <paramref name="names"/> by PII ref, else the student label). Students within a family
    /// are ordered by status, then first appearance. <b>Ranking is deterministic</b>: debt desc → first
    /// appearance. Capped at <see cref="MaxFamilies"/>.</summary>
    public static IReadOnlyList<SchoolContactFamily> Compose(IReadOnlyList<SchoolStudentEntry> students,
        IReadOnlyList<SchoolAccountEntry> accounts, IReadOnlyDictionary<string, string> names, string currency)
    {
        var byId = new Dictionary<string, (string Label, long Balance, string Currency, List<SchoolContactStudent> Students)>(StringComparer.Ordinal);
        var order = new List<string>();
        void Acc(string id, string? label, long balance, string? cur)
        {
            // The first registration wins. Account rows go first, so their label, balance and
            // currency override student-derived ones.
            if (byId.ContainsKey(id)) return;
            byId[id] = (label ?? "", balance, string.IsNullOrEmpty(cur) ? currency : cur!, []);
            order.Add(id);
        }
        foreach (var a in accounts) Acc(a.Id, a.Label, a.BalanceMinor, a.Currency);
        foreach (var s in students)
        {
            if (string.IsNullOrEmpty(s.AccountId)) continue;
            // An account seen only through a student takes that student's balance and has no
            // label.
            Acc(s.AccountId, null, s.BalanceMinor, null);
            // The tuple is a copy, but its Students list is shared, so adding to it updates the
            // stored family.
            var f = byId[s.AccountId];
            // The same student id is added only once per family.
            if (f.Students.All(x => x.Id != s.Id))
                f.Students.Add(new SchoolContactStudent(
                    s.Id, s.PiiRef is { } r && names.TryGetValue(r, out var nm) ? nm : s.Label, s.Status));
        }
        // Debt is the negated negative balance, e.g. -2500 gives 2500 and any balance ≥ 0 gives 0.
        // Ties keep first-appearance order.
        return order.Select((id, i) => (Id: id, f: byId[id], i))
            .Select(t => (Family: new SchoolContactFamily(
                t.Id,
                // Label fallback: first student's name, else the account id — never blank.
                t.f.Label is { Length: > 0 } l ? l : t.f.Students.FirstOrDefault()?.Name ?? t.Id,
                t.f.Balance, t.f.Currency, t.f.Balance < 0 ? -t.f.Balance : 0,
                t.f.Students.Select((x, j) => (x, j)).OrderBy(u => StatusOrder(u.x.Status)).ThenBy(u => u.j)
                    .Select(u => u.x).ToList()), t.i))
            .OrderByDescending(t => t.Family.DebtMinor).ThenBy(t => t.i).Take(MaxFamilies)
            .Select(t => t.Family).ToList();
    }

    /// <summary>Contact search: the number lookup and the people search (phone/email) run in parallel.
    /// A direct number hit wins; otherwise people hits are composed into families with names resolved
    /// under the school purpose. A 404 on the number lookup is a genuine no-match. A denied people search
    /// (or a missing people transport) is reported via <c>NameSearchDenied</c>; other failures are thrown.
    /// <paramref name="deps"/> injects the transports.</summary>
    public static async Task<SchoolPosSearchResult> SearchAsync(string? raw,
        SchoolPosSearchDeps deps, CancellationToken ct = default)
    {
        var plan = Plan(raw);
        var empty = new SchoolPosSearchResult(null, [], 0, false);
        if (plan is null) return empty;
        // Left as default when either the field or the transport is missing, which makes
        // PeopleAsync return null.
        var people = plan.PeopleField is { } f && deps.SearchPeople is { } sp ? (f, sp) : default;
        var numTask = NumberAsync();
        var pplTask = PeopleAsync();
        // Both helpers catch everything except cancellation, so the Result reads below never
        // rethrow.
        await Task.WhenAll(numTask, pplTask).ConfigureAwait(false);
        var (numOk, numAccount, numEx) = numTask.Result;
        var ppl = pplTask.Result;
        // A direct number/account hit short-circuits on success.
        if (numOk && numAccount is not null)
            return new SchoolPosSearchResult(numAccount, [], 1, false);
        // && binds tighter than ||, so this is denied when the plan wanted a people search but no
        // transport was injected, or when the people search failed with a denied API error.
        var anyDenied = plan.PeopleField is not null && deps.SearchPeople is null ||
            ppl?.Failure is SchoolApiException { Denied: true };
        // People hits take precedence over a failed number lookup; the number error is dropped in
        // that case.
        if (ppl is { Ok: true } pp && (pp.Students.Count > 0 || pp.Accounts.Count > 0))
        {
            // Distinct account ids from account hits and student hits, non-empty only.
            var ids = new HashSet<string>(pp.Accounts.Select(a => a.Id).Concat(pp.Students.Select(s => s.AccountId))
                .Where(x => x.Length > 0), StringComparer.Ordinal);
            var refs = pp.Students.Where(s => s.PiiRef is not null)
                .Select(s => (s.PiiRef!, s.PiiClass ?? "")).ToList();
            IReadOnlyDictionary<string, string> nameMap = new Dictionary<string, string>();
            if (deps.ResolveNames is { } rn && refs.Count > 0)
                try { nameMap = await rn(refs, ct).ConfigureAwait(false); } catch (Exception e) when (e is not OperationCanceledException) { nameMap = new Dictionary<string, string>(); }
            // The empty currency means a family keeps its own account currency; accounts known
            // only from student rows get an empty currency.
            return new SchoolPosSearchResult(null, Compose(pp.Students, pp.Accounts, nameMap, ""), ids.Count, false);
        }
        // The number failure surfaces only when the people search produced no hits.
        if (!numOk) throw numEx!;
        // A failed people search only degrades when it was denied; empty success falls through.
        if (ppl is { Ok: false } failed && !anyDenied) throw failed.Failure!;
        return empty with { NameSearchDenied = anyDenied };

        async Task<(bool Ok, SchoolPosAccount? Account, Exception? Ex)> NumberAsync()
        {
            // A plan without a number is a successful lookup with no account.
            if (plan.Number is not { } number) return (true, null, null);
            try { var a = await deps.LookupNumber(number, ct).ConfigureAwait(false); return (true, a.FirstOrDefault(), null); }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                var api = SchoolApiException.From(e);
                // NotFound counts as success with no account, so a miss does not block the people
                // result.
                return api.NotFound ? (true, null, null) : (false, null, api);
            }
        }

        async Task<(bool Ok, List<SchoolStudentEntry> Students, List<SchoolAccountEntry> Accounts, Exception? Failure)?> PeopleAsync()
        {
            if (people is not (var field, { } search)) return null;
            var students = new List<SchoolStudentEntry>();
            var accounts = new List<SchoolAccountEntry>();
            try
            {
                // Values are tried in plan order, full text first. Results from earlier empty
                // values are also kept, though they add nothing.
                foreach (var value in plan.PeopleValues)
                {
                    var (s, a) = await search(field, value, ct).ConfigureAwait(false);
                    students.AddRange(s);
                    accounts.AddRange(a);
                    // Stop at the first value that yields any match.
                    if (s.Count > 0 || a.Count > 0) break;
                }
                return (true, students, accounts, null);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // Rows gathered before the failure are returned, but Ok is false.
                return (false, students, accounts, SchoolApiException.From(e));
            }
        }
    }
}
