/*
 * Tests how server problems reach the native UI. NativeProblemReader.Plan reads an error envelope
 * and, given what the NativeFixHost can open, produces a NativeProblemPlan. The plan holds the
 * code, one action, the retry policy and the reasons any part was dropped, and
 * ControlContracts.ServerProblem renders it. The last test covers UiProblem.Of, which maps
 * preference-service transport results to a problem code and fix, and checks that every code
 * renders in both languages.
 */
using Garvora.UiPersonalization;

namespace Garvora.Tests.UiPersonalization;

public sealed class ServerProblemTests
{
    /// <summary>
    /// The fix text is spliced inside the error object after retry, so it must begin with a comma;
    /// an empty string means the envelope has no fix.
    /// </summary>
    static string Body(string fix, string kind = "plan") => $$$"""
        {"error":{"version":1,"code":"plan.seat_limit","kind":"{{{kind}}}","messageKey":"blockers.seat-limit",
          "params":{"limit":5,"plan":"start"},"correlationId":"c-81f2","effect":"not-started",
          "retry":{"policy":"idempotent-after-fix"}{{{fix}}}}}
        """;

    /// <summary>
    /// A navigate fix that names a target id.
    /// </summary>
    const string NavigateFix = ""","fix":{"resolverId":"fix.billing.seats","mode":"navigate","targetId":"admin.billing#seats","fields":[]}""";

    /// <summary>
    /// When host is omitted, null is passed to Plan.
    /// </summary>
    static NativeProblemPlan Plan(string json, NativeFixHost? host = null) => NativeProblemReader.Plan(PrefJson.Parse(json), host);

    [Fact]
    public void Server_problem_is_mapped_to_its_code_and_the_fix_this_host_can_open()
    {
        // The host lists the fix's target, so the action opens it natively and the rendered action
        // uses the Manual label.
        var native = Plan(Body(NavigateFix), new NativeFixHost(new HashSet<string> { "admin.billing#seats" }));
        Assert.Equal("plan.seat_limit", native.Code);
        Assert.Equal(new NativeProblemAction(NativeProblemActionKind.OpenNative, "admin.billing#seats"), native.Action);
        Assert.Equal("idempotent-after-fix", native.RetryPolicy);
        Assert.Empty(native.Dropped);
        var tree = ControlContracts.ServerProblem(FormStrings.En, native, "Your plan has 5 seats.");
        Assert.Equal(["uip-server-problem", "uip-server-problem-action"], tree.Select(e => e.Id));
        // The label is the message text passed in, not text read from the body.
        Assert.Equal("Your plan has 5 seats.", tree[0].Label);
        Assert.Equal(FormStrings.En.Manual, tree[1].Label);

        // With no host, the same fix becomes an OpenWeb action with the OpenWeb label.
        var web = Plan(Body(NavigateFix));
        Assert.Equal(NativeProblemActionKind.OpenWeb, web.Action.Kind);
        Assert.Equal(FormStrings.En.OpenWeb, ControlContracts.ServerProblem(FormStrings.En, web, "m")[1].Label);
    }

    [Fact]
    public void Invalid_or_missing_problem_falls_to_the_safe_explain_plan()
    {
        // A body without an error object gives a null code and the single reason no_problem.
        var missing = Plan("""{"message":"boom"}""");
        Assert.Null(missing.Code);
        Assert.Equal(["no_problem"], missing.Dropped);

        // One unexpected key in the error object is enough to refuse the whole problem, which
        // leaves only the Explain action.
        var unknownField = Plan(Body(NavigateFix).Replace("\"effect\"", "\"debug\":true,\"effect\""));
        Assert.Equal(NativeProblemActionKind.Explain, unknownField.Action.Kind);
        Assert.Equal(["problem_unknown_field"], unknownField.Dropped);

        // A param value that is a URL is refused with its own reason.
        var urlParam = Plan(Body("").Replace("\"start\"", "\"https://evil.example\""));
        Assert.Equal(["problem_param_url"], urlParam.Dropped);

        // When the problem was refused, the tree has a single element with the unknown-problem
        // text, and the raw server text passed in is not shown.
        var tree = ControlContracts.ServerProblem(FormStrings.En, missing, "raw server text");
        Assert.Equal(FormStrings.En.ProblemUnknown, Assert.Single(tree).Label);
    }

    [Fact]
    public void Fix_modes_the_host_cannot_honour_are_dropped()
    {
        const string OwnerFix = ""","fix":{"resolverId":"fix.team.invite","mode":"request-owner","fields":[]}""";
        // Without a host, request-owner falls back to Explain. Passing true as the host's second
        // argument lets the same fix become RequestOwner.
        var owner = Plan(Body(OwnerFix));
        Assert.Equal(NativeProblemActionKind.Explain, owner.Action.Kind);
        Assert.Equal(["request_owner_unavailable"], owner.Dropped);
        Assert.Equal(NativeProblemActionKind.RequestOwner, Plan(Body(OwnerFix), new NativeFixHost(new HashSet<string>(), true)).Action.Kind);

        // With no host, an inline form falls back to Explain with exactly one reason.
        var inline = Plan(Body(""","fix":{"resolverId":"fix.team.invite","mode":"inline-form","fields":["seat.count"]}"""));
        Assert.Equal((NativeProblemActionKind.Explain, "inline_form_native_unsupported"), (inline.Action.Kind, Assert.Single(inline.Dropped)));
        // A target is only valid with navigate or workflow, so the whole problem is refused.
        var inlineTarget = Plan(Body(""","fix":{"resolverId":"fix.team.invite","mode":"inline-form","fields":[],"targetId":"admin.team"}"""));
        Assert.Equal("problem_fix_target_mode", Assert.Single(inlineTarget.Dropped));

        // A problem of kind unsupported ignores its fix and falls back to Explain.
        var unsupported = Plan(Body(NavigateFix, kind: "unsupported"));
        Assert.Equal(NativeProblemActionKind.Explain, unsupported.Action.Kind);
        Assert.Equal(["fix_unsupported_kind"], unsupported.Dropped);
    }

    [Fact]
    public void Preference_service_answers_map_to_a_problem_code_and_its_fix()
    {
        // Wraps a failed status with a placeholder code so that only the status decides the
        // result.
        UiProblem? Of(int status, string code = "x") => UiProblem.Of(new TransportResult.Failed(status, code));
        // In these cases 403 asks the user to sign in, 412 is a conflict and 503 offers a retry,
        // while 422 and NotModified give no problem at all.
        Assert.Equal(ProblemFix.SignIn, Of(403)!.Fix);
        Assert.Equal(ProblemCode.Conflict, Of(412)!.Code);
        Assert.Equal(ProblemFix.Retry, Of(503)!.Fix);
        Assert.Null(Of(422));
        Assert.Null(UiProblem.Of(new TransportResult.NotModified()));
        // A document whose schema version is not understood asks the user to update the app.
        Assert.Equal(ProblemFix.UpdateApp, UiProblem.Of(new TransportResult.Document(
            Envelopes.ReadWindow("""{"schema":"ui-preference/v9"}"""), "\"e\""))!.Fix);

        // GetAsync returns a task, so .Result waits for it; the unserved reply maps to
        // AppNotServed.
        var unserved = UiProblem.Of(new UnservedTransport().GetAsync(new PrefIdentity("garvora.app", "t1", "u42", "crm", "dev-0001"), "windows/a").Result)!;
        Assert.Equal(ProblemCode.AppNotServed, unserved.Code);
        // Every code has a title and a reason; a problem without a fix offers no button.
        foreach (var s in new[] { PersonalizationStrings.En, PersonalizationStrings.ForLanguage("ru-RU") })
            foreach (var code in Enum.GetValues<ProblemCode>())
                Assert.Equal(new UiProblem(code).Fix != ProblemFix.None ? 2 : 1, ControlContracts.Problem(s, new UiProblem(code)).Count);
    }
}
