namespace Garvora.UiPersonalization;

public enum InputFormPhase { Editing, Sending, AwaitingPreview, Refreshing, Expired, Cancelled, NetworkFailed }

/// <summary>Client half of the input exchange as pure transitions, so a failed send, an invalid reply,
/// a stale one or a cancel can be asserted without a renderer.</summary>
public sealed class InputFormFlow
{
    private readonly Func<DateTimeOffset> _now = () => DateTimeOffset.UtcNow;

    /// <summary>Starts editing a served form: the draft is its safe prefill and its issues show at once.</summary>
    public InputFormFlow(InputForm form)
    {
        Form = form;
        Draft = InputForms.InitialDraft(form);
        Issues = form.Issues;
    }

    public Dictionary<string, string> Draft { get; }

    public InputForm? Form { get; private set; }
    public InputFormPhase Phase { get; private set; } = InputFormPhase.Editing;
    public IReadOnlyList<InputIssue> Issues { get; private set; } = [];
    public int Sent { get; private set; }
    public string? FocusField => Form!.Fields.FirstOrDefault(f => Issues.Any(i => i.Field == f.Name) && !f.Readonly && !f.Complex)?.Name;

    public void Set(string field, string value)
    {
        // Edits stay open after a network failure so the user can correct and resend.
        if (Phase is not (InputFormPhase.Editing or InputFormPhase.NetworkFailed)) return;
        // Names that are unknown, readonly or complex are ignored.
        if (Form!.Fields.Any(f => f.Name == field && !f.Readonly && !f.Complex)) Draft[field] = value;
    }

    public InputReply? TrySubmit()
    {
        if (Phase is not (InputFormPhase.Editing or InputFormPhase.NetworkFailed)) return null;
        // Expiry is checked before local validation and replaces any earlier issues.
        if (Form!.Expired(_now())) { Phase = InputFormPhase.Expired; Issues = [new InputIssue("expired", null)]; return null; }
        if (!Form.CanSubmit) return null;
        var local = InputForms.Check(Form, Draft);
        if (local.Count > 0) { Issues = local; return null; }
        Phase = InputFormPhase.Sending;
        // Counts every send, including resends after a network failure.
        Sent++;
        return InputForms.BuildReply(Form, Draft);
    }

    /// <summary>
    /// Ignored unless a send is in flight.
    /// </summary>
    public void Accepted() { if (Phase == InputFormPhase.Sending) Phase = InputFormPhase.AwaitingPreview; }

    /// <summary>A rejected reply brings a fresh form to render; a stale one ends the exchange as expired.</summary>
    public void Rejected(InputForm again)
    {
        if (Phase != InputFormPhase.Sending) return;
        Form = again;
        // Draft entries missing from the new Keep survive, including names the new form no longer
        // has.
        foreach (var (k, v) in again.Keep) Draft[k] = v;
        Issues = again.Issues;
        Phase = again.Stale ? InputFormPhase.Expired : InputFormPhase.Editing;
    }

    public void NetworkFailed() { if (Phase == InputFormPhase.Sending) Phase = InputFormPhase.NetworkFailed; }
    /// <summary>
    /// A send in flight or one awaiting preview cannot be cancelled here.
    /// </summary>
    public void Cancel() { if (Phase is InputFormPhase.Editing or InputFormPhase.NetworkFailed or InputFormPhase.Expired) Phase = InputFormPhase.Cancelled; }
}
