/*
 * Exercises the input-form path end to end. InputForms.Parse turns a JSON input request, with
 * optional server issues and kept values, into an InputForm. InputFormFlow wraps that form and
 * holds the draft, the issues, the focus and the phase. ControlContracts.InputForm renders the
 * flow as UiElementSpec elements whose ids come from UipIds. Each test builds the request from one
 * template, varying the expiry or appending fields, then drives the flow through Set, TrySubmit
 * and the server callbacks and checks both the flow state and the rendered tree.
 */
using Garvora.UiPersonalization;

namespace Garvora.Tests.UiPersonalization;

public sealed class InputFormTests
{
    /// <summary>
    /// Echoed unchanged into the reply's SchemaHash, so the submit test compares it by plain
    /// equality.
    /// </summary>
    const string Hash = "sha256:0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    /// <summary>
    /// The triple-dollar raw string keeps the JSON braces literal while {{{ }}} interpolates.
    /// extraField is spliced in after the last field, so it must begin with a comma. The fields are
    /// a required number, a required enum, a number with scale 2 and a prefilled context field.
    /// </summary>
    static string Request(string expiresAt = "2099-01-01T00:00:00Z", string extraField = "") => $$$"""
        {"type":"input_request","version":1,"next":"preview","requestId":"req-1","operationId":"staff.shift.open",
         "schemaHash":"{{{Hash}}}","contextRevision":"rev-7","operationVersion":"3","expiresAt":"{{{expiresAt}}}",
         "fields":[
           {"name":"guests","labelRef":"ui-operations.field.guests","control":"number","required":true},
           {"name":"table","labelRef":"ui-operations.field.table","control":"enum","enumValues":["t1","t2"],"required":true},
           {"name":"tip","labelRef":"ui-operations.field.tip","control":"number","scale":2},
           {"name":"venue","labelRef":"ui-operations.field.venue","control":"text","provenance":"context","value":"Main hall"}{{{extraField}}}]}
        """;

    /// <summary>
    /// A null issues or keep argument leaves that document out of Parse. The null-forgiving
    /// operator assumes parsing succeeds, which holds for the default template.
    /// </summary>
    static InputForm Form(string? issues = null, string? keep = null, string expiresAt = "2099-01-01T00:00:00Z", string extraField = "") =>
        InputForms.Parse(PrefJson.Parse(Request(expiresAt, extraField)),
            issues is null ? null : PrefJson.Parse(issues), keep is null ? null : PrefJson.Parse(keep))!;

    /// <summary>
    /// Uses English strings and the current time, and labels each field by FieldKey of its label
    /// reference, or by the raw name when FieldKey returns null.
    /// </summary>
    static IReadOnlyList<UiElementSpec> Tree(InputFormFlow flow) =>
        ControlContracts.InputForm(FormStrings.En, flow, f => InputForms.FieldKey(f.LabelRef) ?? f.Name, DateTimeOffset.UtcNow);

    [Fact]
    public void Form_is_filled_checked_and_submitted()
    {
        // A context field that carries a value is prefilled into the draft.
        var flow = new InputFormFlow(Form());
        Assert.Equal("Main hall", flow.Draft["venue"]);
        // While required fields are empty, TrySubmit returns null, records one missing_required
        // issue per empty required field in field order, and focuses the first of them.
        Assert.Null(flow.TrySubmit());
        Assert.Equal([new InputIssue("missing_required", "guests"), new InputIssue("missing_required", "table")], flow.Issues);
        Assert.Equal("guests", flow.FocusField);
        Assert.Equal("Fill in this field", Tree(flow).Single(e => e.Id == UipIds.FieldIssue("guests")).Label);

        // The surrounding spaces are trimmed, so the reply carries the number 4.
        flow.Set("guests", " 4 ");
        flow.Set("table", "t2");
        flow.Set("venue", "Terrace");                  // context field: not the user's to change
        // The reply holds only the user's fields: guests as a JSON number and table as a string.
        // The empty optional tip and the context venue are left out, whatever was set.
        var reply = flow.TrySubmit()!;

        Assert.Equal(InputFormPhase.Sending, flow.Phase);
        Assert.Equal(("req-1", Hash, "rev-7"), (reply.RequestId, reply.SchemaHash, reply.ContextRevision));
        Assert.True(PrefJson.Same(PrefJson.Parse("""{"guests":4,"table":"t2"}"""), reply.Values));
        // Writing the reply JSON and parsing it again must give the same document.
        Assert.True(PrefJson.Same(reply.ToJson(), PrefJson.Parse(PrefJson.Write(reply.ToJson()))));
        var submit = Tree(flow).Single(e => e.Id == UipIds.Submit);
        // While sending, the submit button shows the sending text and is disabled.
        Assert.Equal((FormStrings.En.Sending, false), (submit.Label, submit.Enabled));
        // After Cancel and then Accepted, the phase ends as AwaitingPreview.
        flow.Cancel();
        flow.Accepted();
        Assert.Equal(InputFormPhase.AwaitingPreview, flow.Phase);
    }

    [Fact]
    public void Local_check_refuses_values_the_field_cannot_take()
    {
        var form = Form();
        // Each value breaks one rule: a comma in an integer field, an enum value that is not
        // listed, and three decimals where the scale is 2. The issues come out in field order.
        var draft = new Dictionary<string, string> { ["guests"] = "1,5", ["table"] = "t9", ["tip"] = "3.141" };
        Assert.Equal(["guests:invalid_type", "table:invalid_enum", "tip:invalid_decimal"],
            InputForms.Check(form, draft).Select(i => $"{i.Field}:{i.Code}"));

        // Spaces between digits are dropped and a comma decimal separator is accepted. So " 1 200
        // " becomes 1200, and "0,10" becomes the string "0.10" with both decimals kept.
        draft = new() { ["guests"] = " 1 200 ", ["table"] = "t1", ["tip"] = "0,10" };
        Assert.Empty(InputForms.Check(form, draft));
        Assert.True(PrefJson.Same(PrefJson.Parse("""{"guests":1200,"table":"t1","tip":"0.10"}"""), InputForms.BuildReply(form, draft).Values));
    }

    [Fact]
    public void Untrusted_requests_are_refused_whole_or_trimmed()
    {
        // Parse refuses the whole request, returning null, when the version, the next step or the
        // expiry timestamp is not accepted; the third case has month 13.
        Assert.Null(InputForms.Parse(PrefJson.Parse(Request().Replace("\"version\":1", "\"version\":2"))));
        Assert.Null(InputForms.Parse(PrefJson.Parse(Request().Replace("\"preview\"", "\"commit\""))));
        Assert.Null(InputForms.Parse(PrefJson.Parse(Request(expiresAt: "2099-13-01T00:00:00Z"))));

        // The extra fields add a sensitive text field named pin and a required date field.
        var form = Form(issues: """[{"code":"taken","field":"table"},{"code":"busy","field":"ghost"}]""",
            keep: """{"guests":3,"pin":"1234","venue":"Bar"}""",
            extraField: """,{"name":"pin","labelRef":"ui-operations.field.pin","control":"text","sensitive":true},{"name":"when","labelRef":"ui-operations.field.when","control":"date","required":true}""");
        // An issue that names a field the form lacks keeps its code but loses the field.
        Assert.Equal([new InputIssue("taken", "table"), new InputIssue("busy")], form.Issues);
        // Keep is filtered: the sensitive pin and the context venue are dropped, and the number 3
        // becomes the string "3".
        Assert.Equal(new Dictionary<string, string> { ["guests"] = "3" }, form.Keep);
        // A required date has no native control: the form points to the manual page instead of Submit.
        Assert.False(form.CanSubmit);
        var ids = Tree(new InputFormFlow(form)).Select(e => e.Id).ToList();
        Assert.DoesNotContain(UipIds.Submit, ids);
        Assert.Contains(UipIds.Manual, ids);
        // Server issues are rendered as their own element.
        Assert.Contains(UipIds.ServerIssues, ids);
        Assert.Equal("app://page/staff", form.ManualTarget);
    }

    [Fact]
    public void A_form_whose_fields_repeat_a_name_prefills_from_the_first()
    {
        // With two fields named venue, the first one's value fills the draft and the later
        // duplicate is ignored.
        var flow = new InputFormFlow(Form(
            extraField: """,{"name":"venue","labelRef":"ui-operations.field.venue","control":"text","value":"Terrace"}"""));
        Assert.Equal("Main hall", flow.Draft["venue"]);
    }

    [Fact]
    public void Expiry_rejection_and_network_failure_move_the_flow()
    {
        // An expiry in the past makes TrySubmit return null and moves the flow to Expired, after
        // which no Submit element is rendered.
        var expired = new InputFormFlow(Form(expiresAt: "2020-01-01T00:00:00Z"));
        Assert.Null(expired.TrySubmit());
        Assert.Equal(InputFormPhase.Expired, expired.Phase);
        Assert.DoesNotContain(UipIds.Submit, Tree(expired).Select(e => e.Id));

        var flow = new InputFormFlow(Form());
        flow.Set("guests", "2");
        flow.Set("table", "t1");
        Assert.NotNull(flow.TrySubmit());
        // After a network failure the fields are enabled again and another submit is allowed; Sent
        // counts both attempts.
        flow.NetworkFailed();
        Assert.True(Tree(flow).Single(e => e.Id == UipIds.Field("guests")).Enabled);
        Assert.NotNull(flow.TrySubmit());
        Assert.Equal(2, flow.Sent);

        // A rejection brings a new form. Its kept values replace the draft and its field issue
        // sets the focus, which returns the flow to Editing.
        flow.Rejected(Form(issues: """[{"code":"taken","field":"table"}]""", keep: """{"guests":5}"""));
        Assert.Equal((InputFormPhase.Editing, "5", "table"), (flow.Phase, flow.Draft["guests"], flow.FocusField));
        Assert.NotNull(flow.TrySubmit());
        // A context_stale issue that names no field ends in Expired rather than Editing, and
        // Cancel still moves the flow to Cancelled.
        flow.Rejected(Form(issues: """[{"code":"context_stale"}]"""));
        Assert.Equal(InputFormPhase.Expired, flow.Phase);
        flow.Cancel();
        Assert.Equal(InputFormPhase.Cancelled, flow.Phase);
    }
}
