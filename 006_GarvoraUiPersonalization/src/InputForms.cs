/*
 * Turns an untrusted, already-decoded request tree of dictionaries, lists and primitives into an
 * InputForm, then serves the client steps that act on it. Parse rejects the whole request on any
 * bad header value, but drops bad fields and issues one by one. InitialDraft seeds the editable
 * draft from the form's Keep map and served values, Check validates that draft locally, and
 * BuildReply turns it into the reply. InputFormFlow calls them in that order and sends only when
 * Check returns nothing. ManualTarget, FieldKey and RefreshCodes are lookups over the operation
 * id, label refs and issue codes.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using static Garvora.UiPersonalization.PrefJson;

namespace Garvora.UiPersonalization;

/// <summary>User-input exchange, pure. The untrusted form goes through key/value caps. Secret fields
/// are never prefilled. Context-prefilled and read-classed fields are readonly. Unknown controls degrade
/// to Unsupported. The submitted reply is rebuilt from canonical fields and carries schemaHash and
/// contextRevision. No IO, no rendering.</summary>
public static partial class InputForms
{
    public const int RendererVersion = 1;
    public const int MaxText = 2000;
    /// <summary>
    /// Applied after invalid fields are dropped, so it caps valid fields only.
    /// </summary>
    const int MaxFields = 12;

    /// <summary>
    /// Field names are 1 to 64 characters and start with a letter.
    /// </summary>
    [GeneratedRegex("^[A-Za-z][A-Za-z0-9_]{0,63}$")] private static partial Regex NameRe();
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._:-]{0,159}$")] private static partial Regex IdRe();
    [GeneratedRegex("^[a-z][a-z0-9-]*(\\.[a-z][a-z0-9-]*)+$")] private static partial Regex OpRe();
    [GeneratedRegex("^[A-Za-z0-9._:@+=/-]+$")] private static partial Regex SafeRe();
    [GeneratedRegex("^[a-z0-9.-]+$")] private static partial Regex LabelRe();
    [GeneratedRegex("^sha256:[0-9a-f]{64}$")] private static partial Regex HashRe();
    [GeneratedRegex("^[A-Z]{3}$")] private static partial Regex CurrencyRe();
    /// <summary>
    /// At most 15 digits, so any match converts exactly to the double that BuildReply sends.
    /// </summary>
    [GeneratedRegex("^-?(0|[1-9]\\d{0,14})$")] private static partial Regex IntRe();
    /// <summary>
    /// Group 3 holds the fraction digits; length is unbounded and Check compares it with the
    /// field's scale.
    /// </summary>
    [GeneratedRegex("^-?(0|[1-9]\\d*)(\\.(\\d+))?$")] private static partial Regex DecimalRe();
    /// <summary>
    /// Only UTC with a literal Z is accepted; offsets such as +02:00 fail.
    /// </summary>
    [GeneratedRegex(@"^(\d{4})-(\d{2})-(\d{2})T(\d{2}):(\d{2}):(\d{2})(\.(\d{1,9}))?Z$")] private static partial Regex IsoRe();
    [GeneratedRegex(@"\s+")] private static partial Regex SpaceRe();
    [GeneratedRegex("^ui-operations\\.field\\.([a-z0-9-]+)$")] private static partial Regex FieldKeyRe();

    /// <param name="request">An input request object — untrusted.</param>
    /// <param name="issues">Normalized issues to place next to their field.</param>
    /// <param name="keep">The previous draft to prefill by field name.</param>
    public static InputForm? Parse(object? request, object? issues = null, object? keep = null)
    {
        // Any non-dictionary request, and each failed header check below, yields null for the
        // whole form.
        if (request is not Dictionary<string, object?> o) return null;
        if (Str(o, "type") != "input_request" || Num(o, "version") != RendererVersion || Str(o, "next") != "preview") return null;
        var requestId = Str(o, "requestId");
        if (requestId is null or { Length: > 128 } || !IdRe().IsMatch(requestId)) return null;
        var operationId = Str(o, "operationId");
        if (operationId is null or { Length: > 120 } || !OpRe().IsMatch(operationId)) return null;
        var schemaHash = Str(o, "schemaHash");
        if (schemaHash is null || !HashRe().IsMatch(schemaHash)) return null;
        var contextRevision = Str(o, "contextRevision");
        if (contextRevision is null or { Length: > 200 } || !SafeRe().IsMatch(contextRevision)) return null;
        var operationVersion = Str(o, "operationVersion");
        if (operationVersion is null or { Length: > 40 } || !SafeRe().IsMatch(operationVersion)) return null;
        var expiresAt = Str(o, "expiresAt");
        if (expiresAt is null || IsoTime(expiresAt) is null) return null;
        var step = Map(o, "step");
        // Missing step values default to index 0 of total 1.
        var index = (int)((step is null ? null : Num(step, "index")) ?? 0);
        var total = (int)((step is null ? null : Num(step, "total")) ?? 1);
        // An inconsistent pair such as index 3 of total 3 resets to 0 of 1 instead of rejecting
        // the form.
        if (total < 1 || index < 0 || index >= total) { index = 0; total = 1; }
        var raw = List(o, "fields");
        if (raw is null) return null;
        // Malformed fields are skipped before Take, so 15 raw fields with 2 bad ones keep the
        // first 12 of the 13 good ones.
        var fields = raw.Select(ParseField).OfType<InputField>().Take(MaxFields).ToList();
        if (fields.Count == 0) return null;
        // With duplicate names the first field wins for issue and keep lookups.
        var byName = fields.GroupBy(f => f.Name).ToDictionary(g => g.Key, g => g.First());

        var outIssues = new List<InputIssue>();
        // A non-list issues value counts as empty; an issue naming an unknown field is still kept,
        // with a null field, and the list stops at 50.
        foreach (var i in issues as List<object?> ?? [])
        {
            if (i is not Dictionary<string, object?> d) continue;
            var code = Str(d, "code");
            if (code is null || code.Length > 64) continue;
            var field = Str(d, "field");
            outIssues.Add(new InputIssue(code, field is not null && byName.ContainsKey(field) ? field : null));
            if (outIssues.Count >= 50) break;
        }
        var keptSafe = new Dictionary<string, string>();
        // A non-dictionary keep counts as empty; values that Primitive cannot render, such as
        // lists, are dropped.
        foreach (var (name, value) in keep as Dictionary<string, object?> ?? [])
        {
            // Secret and readonly fields are never prefilled
            if (byName.TryGetValue(name, out var f) && !f.Sensitive && !f.Readonly && Primitive(value) is { } v) keptSafe[name] = v;
        }
        return new InputForm(requestId, operationId, operationVersion, schemaHash, contextRevision, expiresAt,
                             index, total, fields, outIssues, keptSafe);
    }

    static InputField? ParseField(object? raw)
    {
        if (raw is not Dictionary<string, object?> f) return null;
        var name = Str(f, "name");
        if (name is null || !NameRe().IsMatch(name)) return null;
        var labelRef = Str(f, "labelRef");
        if (labelRef is null or { Length: > 120 } || !LabelRe().IsMatch(labelRef)) return null;
        // Any other or missing provenance is treated as user input.
        var provenance = Str(f, "provenance") is "context" or "read" ? Str(f, "provenance")! : "user";
        var control = Str(f, "control") switch
        {
            "text" => InputControl.Text, "number" => InputControl.Number, "enum" => InputControl.Enum,
            "date" => InputControl.Date, "time" => InputControl.Time, "entity" => InputControl.Entity,
            _ => InputControl.Unsupported,
        };
        IReadOnlyList<string> enums = Array.Empty<string>();
        if (control == InputControl.Enum)
        {
            // An enum without an enumValues list degrades to Unsupported; a list with no valid
            // entries stays Enum with no allowed values, so Check rejects any non-empty input with
            // invalid_enum.
            if (List(f, "enumValues") is not { } raws) control = InputControl.Unsupported;
            else enums = raws.OfType<string>().Where(s => s.Length is > 0 and <= 64 && SafeRe().IsMatch(s)).Take(50).ToList();
        }
        var s = Num(f, "scale");
        // Only whole numbers from 0 to 6 count; 2.5 or 7 leave scale null, which makes Check
        // demand an integer.
        int? scale = s is { } v && v is >= 0 and <= 6 && v == Math.Floor(v) ? (int?)v : null;
        return new InputField(name, labelRef, control, Flag(f, "required"),
                              Flag(f, "readonly") || provenance != "user",      // served: context-prefilled/read bind readonly
                              Flag(f, "sensitive"), enums,
                              Str(f, "currency") is { } c && CurrencyRe().IsMatch(c) ? c : null, scale,
                              f.TryGetValue("value", out var val) ? Primitive(val) : null);
    }

    /// <summary>
    /// Whole doubles below 1e15 print without a fraction, so 42.0 becomes "42", while 0.5 keeps its
    /// round-trip text "0.5"; types other than string, double and bool give null.
    /// </summary>
    static string? Primitive(object? v) => v switch
    {
        string s => s,
        double d => d == Math.Floor(d) && Math.Abs(d) < 1e15 ? ((long)d).ToString(CultureInfo.InvariantCulture) : d.ToString("R", CultureInfo.InvariantCulture),
        bool b => b ? "true" : "false",
        _ => null,
    };

    /// <summary>Component-validated UTC instant (yyyy-MM-ddTHH:mm:ss[.fraction]Z), hand-parsed with the
    /// invariant culture; null when malformed or not a real calendar value.</summary>
    public static DateTimeOffset? IsoTime(string s)
    {
        var m = IsoRe().Match(s);
        if (!m.Success) return null;
        // Parses one captured group; the pattern guarantees digits.
        int G(int i) => int.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
        try
        {
            // The fraction is cut or padded to milliseconds: ".5" gives 500 and ".123456" gives
            // 123.
            var ms = m.Groups[8].Success ? int.Parse(m.Groups[8].Value.PadRight(3, '0')[..3], CultureInfo.InvariantCulture) : 0;
            // Out-of-range parts such as February 30 or hour 24 make the constructor throw.
            return new DateTimeOffset(G(1), G(2), G(3), G(4), G(5), G(6), ms, TimeSpan.Zero);
        }
        catch (ArgumentOutOfRangeException) { return null; } // impossible calendar values (13th month)
    }

    /// <summary>Safe prefill by field name: the previous draft's safe values, else the served value.</summary>
    public static Dictionary<string, string> InitialDraft(InputForm form) => form.Fields.GroupBy(f => f.Name).ToDictionary(
        g => g.Key, g => form.Keep.GetValueOrDefault(g.Key) ?? g.First().Value ?? "");

    /// <summary>
    /// Drops all whitespace and reads a comma as the decimal point: " 1 234,5 " becomes "1234.5".
    /// </summary>
    static string NormalizeNumber(string v) => SpaceRe().Replace(v.Trim(), "").Replace(',', '.');

    /// <summary>Deterministic local checks of the draft.</summary>
    public static IReadOnlyList<InputIssue> Check(InputForm form, IReadOnlyDictionary<string, string> draft)
    {
        var outList = new List<InputIssue>();
        foreach (var f in form.Fields)
        {
            // Readonly and complex fields are never validated, and BuildReply never sends them.
            if (f.Readonly || f.Complex) continue;
            var v = (draft.GetValueOrDefault(f.Name) ?? "").Trim();
            // An empty optional field passes with no type check.
            if (v.Length == 0) { if (f.Required) outList.Add(new InputIssue("missing_required", f.Name)); continue; }
            // With scale 2, "1.234" has three fraction digits and gets invalid_decimal. Without
            // scale, "1.5" gets invalid_type. Date, time, entity and unsupported controls are not
            // checked here.
            string? code = f.Control switch
            {
                InputControl.Text => v.Length > MaxText ? "too_long" : null,
                InputControl.Number => f.Scale is { } s
                    ? (DecimalRe().Match(NormalizeNumber(v)) is { Success: true } dm && dm.Groups[3].Value.Length <= s ? null : "invalid_decimal")
                    : (IntRe().IsMatch(NormalizeNumber(v)) ? null : "invalid_type"),
                InputControl.Enum => f.EnumValues.Contains(v) ? null : "invalid_enum",
                _ => null,
            };
            if (code is not null) outList.Add(new InputIssue(code, f.Name));
        }
        return outList;
    }

    /// <summary>Rebuilt from the canonical fields — numbers canonical, others trimmed verbatim.
    /// Carries schemaHash+contextRevision.</summary>
    public static InputReply BuildReply(InputForm form, IReadOnlyDictionary<string, string> draft)
    {
        var values = new Dictionary<string, object?>();
        foreach (var f in form.Fields)
        {
            // Same skip rule as Check, so served readonly values are never echoed back.
            if (f.Readonly || f.Complex) continue;
            var v = (draft.GetValueOrDefault(f.Name) ?? "").Trim();
            // Empty values are left out rather than sent as empty strings.
            if (v.Length == 0) continue;
            if (f.Control == InputControl.Number)
            {
                var n = NormalizeNumber(v);
                // Integer fields are sent as numbers: "42" becomes 42.0. Decimal fields keep their
                // normalized text, so "12.50" is sent as is, and a draft that fails to parse stays
                // a string.
                values[f.Name] = f.Scale is null && long.TryParse(n, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var lv) ? (double)lv : n;
            }
            else values[f.Name] = v;
        }
        // The request id, schema hash and context revision come from the form as served.
        return new InputReply(form.RequestId, form.SchemaHash, form.ContextRevision, values);
    }

    /// <summary>A per-type operation points at its page's manual section. Operations without a
    /// matching prefix return null.</summary>
    static readonly (string Prefix, string Href)[] ManualPages =
    [
        ("staff.", "staff"), ("hotel.", "hotel-housekeeping"), ("school.", "school"),
        ("appointments.", "appointments"), ("reservations.", "appointments"),
        ("inventory.", "inventory"), ("tsd.", "inventory"),
        ("payments.", "pos"), ("receipts.", "pos"),
        ("telephony.", "calls"), ("account.", "menu"),
    ];
    public static string? ManualTarget(string operationId)
    {
        // The first matching prefix wins. With no match the default tuple's null Href gives null.
        var page = ManualPages.FirstOrDefault(p => operationId.StartsWith(p.Prefix, StringComparison.Ordinal)).Href;
        return page is null ? null : "app://page/" + page;
    }

    /// <summary>The field key of a ui-operations field label, else null.</summary>
    public static string? FieldKey(string labelRef)
    {
        // "ui-operations.field.due-date" yields "due-date"; any other label yields null.
        var m = FieldKeyRe().Match(labelRef);
        return m is { Success: true } ? m.Groups[1].Value : null;
    }

    /// <summary>Issue codes that call for a refresh of the request.</summary>
    public static readonly IReadOnlySet<string> RefreshCodes = new HashSet<string>
    {
        "expired", "schema_mismatch", "context_stale", "operation_drift", "unknown_request", "consumed", "not_offered",
    };
}
