/*
 * Checks a parsed JSON Problem payload, given as nested dictionaries, against fixed vocabularies,
 * regex formats, size limits and allowed key sets, and turns it into a plan for a native client.
 * Validate runs every check without stopping early and collects one PrefIssue per failure, each
 * with a "$."-style path. NativeProblemReader.Plan takes the payload from the body's "error"
 * entry, or else its "problem" entry, and validates it. A missing or invalid payload becomes an
 * explain-only plan with retry "never" and effect "unknown". A valid payload has its fix mode
 * matched against what the NativeFixHost can handle, and each fix that cannot be honoured is
 * recorded in Dropped.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Garvora.UiPersonalization;

/// <summary>
/// Typed Problem taxonomy v1 validator: checks the vocabulary, formats,
/// limits and unknown fields of a Problem payload and reports issue codes.
/// </summary>
public static partial class ProblemValidator
{
    /// <summary>
    /// Public vocabulary sets use the default ordinal, case-sensitive string comparer, so
    /// "Permission" is not a valid kind.
    /// </summary>
    public static readonly IReadOnlySet<string> Kinds = new HashSet<string>
    {
        "permission",
        "configuration",
        "connection",
        "plan",
        "prerequisite-data",
        "hardware",
        "conflict",
        "offline",
        "unsupported",
    };

    public static readonly IReadOnlySet<string> Effects = new HashSet<string>
    {
        "not-started",
        "submitted",
        "unknown",
    };

    public static readonly IReadOnlySet<string> FixModes = new HashSet<string>
    {
        "inline-form",
        "request-owner",
        "workflow",
        "navigate",
        "none",
    };

    public static readonly IReadOnlySet<string> RetryPolicies = new HashSet<string>
    {
        "never",
        "read",
        "idempotent-after-fix",
    };

    /// <summary>
    /// A params map with more than 12 entries is reported once, and every entry is still checked. A
    /// string value longer than 120 characters is reported as param_too_long.
    /// </summary>
    private const int MaxParams = 12;
    private const int MaxParamString = 120;

    /// <summary>
    /// One leading letter plus up to 63 more characters, so codes are 1 to 64 characters long.
    /// MessageKeyRe works the same way with a lowercase first letter and a limit of 96.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9_.-]{0,63}$")]
    private static partial Regex CodeRe();

    [GeneratedRegex(@"^[a-z][a-zA-Z0-9_.-]{0,95}$")]
    private static partial Regex MessageKeyRe();

    /// <summary>
    /// At least two segments must follow "fix.", so "fix.billing.retry" passes and "fix.billing"
    /// fails.
    /// </summary>
    [GeneratedRegex(@"^fix\.[a-z0-9-]+(\.[a-z0-9-]+)+$")]
    private static partial Regex ResolverIdRe();

    /// <summary>
    /// Three or more dot-separated lowercase segments: "a.b.c" passes, "a.b" fails.
    /// </summary>
    [GeneratedRegex(@"^[a-z][a-z0-9-]*(\.[a-z][a-z0-9-]*){2,}$")]
    private static partial Regex OperationIdRe();

    /// <summary>
    /// At least two camelCase segments, such as "form.email". A bare "email" is rejected.
    /// </summary>
    [GeneratedRegex(@"^[a-z][a-zA-Z0-9]*(\.[a-z][a-zA-Z0-9]*)+$")]
    private static partial Regex FieldRefRe();

    /// <summary>
    /// A fixed surface prefix or "native-…", then dot segments and an optional "#anchor", for
    /// example "admin.users#row-1". This regex is public so that other code can use the same
    /// pattern.
    /// </summary>
    [GeneratedRegex(@"^(admin|client|crm|sa|studio|native-[a-z0-9-]+)\.[a-z0-9-]+(\.[a-z0-9-]+)*(#[a-z][a-z0-9._-]{0,63})?$")]
    public static partial Regex TargetIdRe();

    [GeneratedRegex(@"^[A-Za-z0-9._:-]{1,128}$")]
    private static partial Regex CorrelationIdRe();

    [GeneratedRegex(@"^[a-z][a-zA-Z0-9_]{0,31}$")]
    private static partial Regex ParamKeyRe();

    [GeneratedRegex(@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(\.\d{1,9})?Z$")]
    private static partial Regex IsoTimeRe();

    [GeneratedRegex(@"^\s*([a-z][a-z0-9+.-]*:/?/?|//|www\.)|[\s/\\'\""<>(){};]", RegexOptions.IgnoreCase)]
    private static partial Regex UrlLikeRe();

    [GeneratedRegex(@"^\s*([a-z][a-z0-9+.-]*://|//|www\.)", RegexOptions.IgnoreCase)]
    private static partial Regex ParamUrlRe();

    /// <summary>
    /// Allowed key sets for the top-level object, fix and retry. Any other key gives an
    /// unknown_field issue at its own path.
    /// </summary>
    private static readonly HashSet<string> ProblemKeys = new()
    {
        "version", "code", "kind", "messageKey", "params",
        "correlationId", "operationId", "effect", "fix", "retry",
    };

    private static readonly HashSet<string> FixKeys = new()
    {
        "resolverId", "operationId", "fields", "targetId", "mode",
    };

    private static readonly HashSet<string> RetryKeys = new()
    {
        "policy", "token", "expiresAt",
    };

    private static bool Matches(object? v, Regex re) => v is string s && re.IsMatch(s);

    public static IReadOnlyList<PrefIssue> Validate(object? raw)
    {
        // A non-object payload returns a single not_object issue, and no other check runs.
        if (raw is not Dictionary<string, object> m) return new[] { new PrefIssue("not_object", "$") };
        var issues = new List<PrefIssue>();
        foreach (var k in m.Keys.Where(k => !ProblemKeys.Contains(k)))
            issues.Add(new PrefIssue("unknown_field", "$." + k));
        if (PrefJson.Num(m, "version") != 1) issues.Add(new PrefIssue("version", "$.version"));
        if (!Matches(m.GetValueOrDefault("code"), CodeRe()))
            issues.Add(new PrefIssue("code", "$.code"));
        // A missing or non-string kind becomes "", which is not in Kinds, so it is reported like
        // an unknown value. effect, retry policy and fix mode are handled the same way.
        if (!Kinds.Contains(PrefJson.Str(m, "kind") ?? ""))
            issues.Add(new PrefIssue("kind", "$.kind"));
        if (!Matches(m.GetValueOrDefault("messageKey"), MessageKeyRe()))
            issues.Add(new PrefIssue("message_key", "$.messageKey"));
        if (!Matches(m.GetValueOrDefault("correlationId"), CorrelationIdRe()))
            issues.Add(new PrefIssue("correlation_id", "$.correlationId"));
        // operationId is optional. If the key is present, a null or non-string value fails Matches
        // and is reported.
        if (m.TryGetValue("operationId", out var op) && !Matches(op, OperationIdRe()))
            issues.Add(new PrefIssue("operation_id", "$.operationId"));
        if (!Effects.Contains(PrefJson.Str(m, "effect") ?? ""))
            issues.Add(new PrefIssue("effect", "$.effect"));

        var prm = PrefJson.Map(m, "params");
        if (prm is null) issues.Add(new PrefIssue("params", "$.params"));
        else
        {
            if (prm.Count > MaxParams) issues.Add(new PrefIssue("params_too_many", "$.params"));
            foreach (var (key, v) in prm)
            {
                // A bad key skips the check of its value, so each entry yields at most one issue.
                if (!ParamKeyRe().IsMatch(key)) { issues.Add(new PrefIssue("param_key", "$.params." + key)); continue; }
                if (v is string s) { if (s.Length > MaxParamString) issues.Add(new PrefIssue("param_too_long", "$.params." + key)); else if (ParamUrlRe().IsMatch(s)) issues.Add(new PrefIssue("param_url", "$.params." + key)); continue; }
                // Only values boxed as double are accepted as numbers, and NaN or infinity are
                // rejected. null, nested objects, lists and any other numeric type end in
                // param_type below.
                if (v is double d) { if (!double.IsFinite(d)) issues.Add(new PrefIssue("param_type", "$.params." + key)); continue; }
                if (v is bool) continue;
                issues.Add(new PrefIssue("param_type", "$.params." + key));
            }
        }

        var ret = PrefJson.Map(m, "retry");
        if (ret is null) issues.Add(new PrefIssue("retry", "$.retry"));
        else
        {
            foreach (var k in ret.Keys.Where(k => !RetryKeys.Contains(k)))
                issues.Add(new PrefIssue("unknown_field", "$.retry." + k));
            if (!RetryPolicies.Contains(PrefJson.Str(ret, "policy") ?? ""))
                issues.Add(new PrefIssue("retry_policy", "$.retry.policy"));
            // An optional retry token uses the same character set and 1–128 length as
            // correlationId. expiresAt must be UTC with a trailing Z and 1–9 fraction digits.
            if (ret.TryGetValue("token", out var t) && !Matches(t, CorrelationIdRe()))
                issues.Add(new PrefIssue("retry_token", "$.retry.token"));
            if (ret.TryGetValue("expiresAt", out var e) && !Matches(e, IsoTimeRe()))
                issues.Add(new PrefIssue("retry_expires", "$.retry.expiresAt"));
        }

        if (m.TryGetValue("fix", out var fraw))
        {
            if (fraw is not Dictionary<string, object> f) issues.Add(new PrefIssue("fix", "$.fix"));
            else
            {
                foreach (var k in f.Keys.Where(k => !FixKeys.Contains(k)))
                    issues.Add(new PrefIssue("unknown_field", "$.fix." + k));
                var rid = PrefJson.Str(f, "resolverId");
                // resolverId is required whenever fix is present. A null value or any URL-like
                // character fails before the format check.
                if (rid is null || UrlLikeRe().IsMatch(rid) || !ResolverIdRe().IsMatch(rid))
                    issues.Add(new PrefIssue("fix_resolver_id", "$.fix.resolverId"));
                if (!FixModes.Contains(PrefJson.Str(f, "mode") ?? ""))
                    issues.Add(new PrefIssue("fix_mode", "$.fix.mode"));
                var fields = PrefJson.List(f, "fields");
                if (fields is null || !fields.All(x => Matches(x, FieldRefRe())))
                    issues.Add(new PrefIssue("fix_fields", "$.fix.fields"));
                else
                {
                    // The cast is reached only when every entry matched FieldRefRe and is
                    // therefore a string. Duplicates are compared case-sensitively, so
                    // ["a.b","a.b"] gives fix_fields_dup.
                    var names = fields.Cast<string>().ToList();
                    if (names.Distinct().Count() != names.Count)
                        issues.Add(new PrefIssue("fix_fields_dup", "$.fix.fields"));
                }
                if (f.TryGetValue("operationId", out var fop) && !Matches(fop, OperationIdRe()))
                    issues.Add(new PrefIssue("fix_operation_id", "$.fix.operationId"));
                if (f.TryGetValue("targetId", out var tid))
                {
                    // A malformed targetId reports only fix_target. A well-formed one is also
                    // allowed only with mode navigate or workflow, so ("inline-form", "admin.x")
                    // gives fix_target_mode.
                    if (!Matches(tid, TargetIdRe()))
                        issues.Add(new PrefIssue("fix_target", "$.fix.targetId"));
                    else if (PrefJson.Str(f, "mode") is not ("navigate" or "workflow"))
                        issues.Add(new PrefIssue("fix_target_mode", "$.fix.targetId"));
                }
            }
        }
        return issues;
    }
}

// -- Native consumer projection. Anything that is not a valid v1 typed
//    Problem (null, absent or invalid payload) projects to the
//    maximum-safety plan: explain, no retry, unknown effect.

/// <summary>Native CTA action: explain / open natively / open on the web /
/// request the owner.</summary>
public sealed record NativeProblemAction(NativeProblemActionKind Kind, string? TargetId = null);

/// <summary>Native projection of a valid v1 Problem.</summary>
public sealed record NativeProblemPlan(
    string? Code,
    string? Kind,
    string? MessageKey,
    NativeProblemAction Action,
    string RetryPolicy,
    string Effect,
    IReadOnlyList<string> Dropped);

/// <summary>Native fix-action host: natively handled target ids and
/// owner-request availability.</summary>
public sealed record NativeFixHost(IReadOnlySet<string> NativeTargets, bool CanRequestOwner = false)
{
    /// <summary>
    /// A shared host with no native targets and no owner requests. With it, every navigate or
    /// workflow target becomes OpenWeb and request-owner is dropped.
    /// </summary>
    public static readonly NativeFixHost None = new(new HashSet<string>());
}

public static class NativeProblemReader
{
    public static NativeProblemPlan Plan(object? body, NativeFixHost? host = null)
    {
        // A null host is treated as None, so host is non-null below.
        host ??= NativeFixHost.None;
        Dictionary<string, object>? raw = null;
        if (body is Dictionary<string, object> m)
        {
            // "error" is checked before "problem". A body that is not a dictionary leaves raw
            // null.
            raw = PrefJson.Map(m, "error") ?? PrefJson.Map(m, "problem");
        }

        if (raw is null)
        {
            return new NativeProblemPlan(null, null, "blockers.unknown",
                new NativeProblemAction(NativeProblemActionKind.Explain), "never", "unknown",
                new[] { "no_problem" });
        }
        var issues = ProblemValidator.Validate(raw);
        if (issues.Count > 0)
        {
            // Each validation issue code is prefixed, so a bad kind shows up in Dropped as
            // "problem_kind". Code and Kind are left null.
            return new NativeProblemPlan(null, null, "blockers.unknown",
                new NativeProblemAction(NativeProblemActionKind.Explain), "never", "unknown",
                issues.Select(i => "problem_" + i.Code).ToList());
        }

        var fix = PrefJson.Map(raw, "fix");
        // A missing fix, or a fix without a mode, means "none", which matches no case below and
        // keeps the Explain action.
        var mode = fix is null ? "none" : (PrefJson.Str(fix, "mode") ?? "none");
        var targetId = fix is null ? null : PrefJson.Str(fix, "targetId");
        var dropped = new List<string>();
        NativeProblemAction action = new(NativeProblemActionKind.Explain);

        // For kind "unsupported" any fix is ignored and noted, and the action stays Explain.
        if (PrefJson.Str(raw, "kind") == "unsupported")
        {
            if (fix is not null) dropped.Add("fix_unsupported_kind");
        }
        else
        {
            switch (mode)
            {
                case "navigate":
                case "workflow":
                    // The validator does not require targetId for these modes, so a missing target
                    // is handled here. Example: targetId "admin.users" with NativeTargets
                    // {"admin.users"} gives OpenNative, and with an empty set gives OpenWeb.
                    if (targetId is null) dropped.Add("fix_no_target");
                    else if (host.NativeTargets.Contains(targetId))
                        action = new NativeProblemAction(NativeProblemActionKind.OpenNative, targetId);
                    else
                        action = new NativeProblemAction(NativeProblemActionKind.OpenWeb, targetId);
                    break;
                case "request-owner":
                    if (host.CanRequestOwner) action = new NativeProblemAction(NativeProblemActionKind.RequestOwner);
                    else dropped.Add("request_owner_unavailable");
                    break;
                case "inline-form":
                    // inline-form is always recorded as dropped, even when the OpenWeb fallback
                    // below is taken.
                    dropped.Add("inline_form_native_unsupported");
                    if (targetId is not null)
                        action = new NativeProblemAction(NativeProblemActionKind.OpenWeb, targetId);
                    break;
            }
        }

        // Validation has already required retry, policy, messageKey and effect, so the ?? defaults
        // give the same safe values as the invalid path.
        var retry = PrefJson.Map(raw, "retry");
        return new NativeProblemPlan(
            Code: PrefJson.Str(raw, "code"),
            Kind: PrefJson.Str(raw, "kind"),
            MessageKey: PrefJson.Str(raw, "messageKey") ?? "blockers.unknown",
            Action: action,
            RetryPolicy: (retry is null ? null : PrefJson.Str(retry, "policy")) ?? "never",
            Effect: PrefJson.Str(raw, "effect") ?? "unknown",
            Dropped: dropped);
    }
}
