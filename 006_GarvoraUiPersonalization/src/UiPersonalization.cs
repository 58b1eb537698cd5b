/*
 * Builds platform-neutral accessibility trees for the personalization and assistant-input UI:
 * flat, ordered lists of UiElementSpec that a Windows host only has to map onto its own controls.
 * Each builder starts with a root group or status element and appends children in display order.
 * ViewPanel reuses Problem for a blocked sync state. InputForm reads phase, issues and fields from
 * an InputFormFlow and its form, and uses the caller's clock to decide expiry. LayoutFor picks a
 * stacked or row arrangement from the available width, and Preview flattens any tree into
 * tab-separated lines for comparison.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Garvora.UiPersonalization
{
    /// <summary>Идентификаторы элементов для Windows-доступности.</summary>
    public static class UipIds
    {
        /// <summary>
        /// Ids shared between the builders below and code that looks elements up. Ids used by a
        /// single element, such as the customized note or the reset hint, are written inline in the
        /// builder instead.
        /// </summary>
        public const string Panel = "uip-view-panel";
        public const string Reset = "uip-view-reset";
        public const string Sync = "uip-view-sync";
        public const string SyncState = "uip-view-sync-state";
        public const string Problem = "uip-problem";
        public const string ProblemFix = "uip-problem-fix";
        public const string ServerProblem = "uip-server-problem";
        public const string ServerProblemAction = "uip-server-problem-action";
        public const string Form = "voice-input-form";
        public const string Step = "voice-input-step";
        public const string Expired = "voice-input-expired";
        public const string Stale = "voice-input-stale";
        public const string ServerIssues = "voice-input-server-issues";
        public const string Network = "voice-input-network";
        public const string Unsupported = "voice-input-unsupported";
        public const string Cancel = "voice-input-cancel";
        public const string Manual = "voice-input-manual";
        public const string Submit = "voice-input-submit";
        public const string PreviewNote = "voice-input-preview-note";
        /// <summary>
        /// Per-field ids embed the field name as given: Field("email") gives
        /// "voice-input-field-email", and FieldIssue gives "voice-input-field-email-issue". Enum
        /// radios append "-{option}" to the field id.
        /// </summary>
        public static string Field(string name) => $"voice-input-field-{name}";
        public static string FieldIssue(string name) => $"voice-input-field-{name}-issue";
    }

    /// <summary>Один элемент логического дерева: host имеет право только разметить его платформенным
    /// классом — роль, порядок, видимость и целевой размер задает этот контракт.</summary>
    public sealed record UiElementSpec(
        string Id,
        string Role,
        string? Label = null,
        double MinHeight = 0,
        bool Focusable = false,
        bool Enabled = true,
        bool LiveRegion = false);

    /// <summary>Логические деревья component-слоя + геометрия wrap по классу ширины.</summary>
    public static class ControlContracts
    {
        /// <summary>
        /// Height given to every focusable element the builders create. Read-only fields, text and
        /// status elements keep the default of 0.
        /// </summary>
        public const double MinTarget = 44;
        public const double StackBelow = 360;
        /// <summary>
        /// Width is divided by the app scale, floored at 0.5, before comparing with StackBelow. For
        /// example, 500 at scale 1.5 gives about 333, which is below 360, so the result is Stacked.
        /// 200 at scale 0.25 is treated as 200 / 0.5 = 400, which gives Row. NaN and non-positive
        /// widths always stack.
        /// </summary>
        public static ActionLayout LayoutFor(double availableWidthDip, double appScale = 1) =>
            double.IsNaN(availableWidthDip) || availableWidthDip <= 0 ? ActionLayout.Stacked
            : availableWidthDip / Math.Max(appScale, 0.5) < StackBelow
                ? ActionLayout.Stacked : ActionLayout.Row;

        public static IReadOnlyList<UiElementSpec> ViewPanel(
            PersonalizationStrings s, string presetLabel, bool customized, bool optedIn,
            SyncGate.State sync, bool showSync = true)
        {
            // The panel group is always the first element, even when the method returns early.
            var tree = new List<UiElementSpec> {
                new(UipIds.Panel, "group", s.PanelTitle),
            };
            // The customized note, reset button and hint appear only together. {preset} in the
            // note is replaced by exact ordinal match.
            if (customized)
            {
                tree.Add(new(
                    "uip-view-customized", "text",
                    s.CustomizedNote.Replace("{preset}", presetLabel, StringComparison.Ordinal)));
                tree.Add(new(UipIds.Reset, "button", s.Reset,
                    MinHeight: ControlContracts.MinTarget, Focusable: true));
                tree.Add(new("uip-view-reset-hint", "text", s.ResetHint));
            }
            // Without sync, the tree ends after the optional reset block and has neither the
            // switch nor any status element.
            if (!showSync)
            {
                return tree;
            }
            // Until the user opts in, the switch label also carries the sync hint after a period,
            // so a screen reader hears it with the title.
            tree.Add(new(UipIds.Sync, "switch", s.SyncTitle + (optedIn ? "" : $". {s.SyncHint}"),
                MinHeight: ControlContracts.MinTarget, Focusable: true));
            // A Blocked state expands into the Problem subtree (status plus optional fix button).
            // Ready and every other state add one live status: Ready or LocalOnly.
            tree.AddRange(sync switch {
                SyncGate.State.Blocked b => Problem(s, b.Problem),
                SyncGate.State.Ready => new UiElementSpec[]
                {
                    new(UipIds.SyncState, "status", s.Ready, LiveRegion: true),
                },
                _ => new UiElementSpec[]
                {
                    new(UipIds.SyncState, "status", s.LocalOnly, LiveRegion: true),
                },
            });
            return tree;
        }

        /// <summary>
        /// Title and reason are looked up by the same problem code and joined into one live status,
        /// so the whole message is announced at once.
        /// </summary>
        public static IReadOnlyList<UiElementSpec> Problem(PersonalizationStrings s, UiProblem p)
        {
            var tree = new List<UiElementSpec> {
                new(UipIds.Problem, "status",
                    $"{s.ProblemTitle[p.Code]}. {s.ProblemReason[p.Code]}", LiveRegion: true),
            };
            // The fix button is added only for a real fix kind that has a label in the strings. A
            // fix without a label produces no button rather than an empty one.
            if (p.Fix != ProblemFix.None && s.Fix.TryGetValue(p.Fix, out var label))
            {
                tree.Add(new(UipIds.ProblemFix, "button", label,
                    MinHeight: ControlContracts.MinTarget, Focusable: true));
            }
            return tree;
        }

        public static IReadOnlyList<UiElementSpec> ServerProblem(
            FormStrings s, NativeProblemPlan plan, string message)
        {
            // The server's message is shown only when the plan carries a code. Without a code, the
            // generic unknown-problem text is used instead.
            var tree = new List<UiElementSpec> {
                new(UipIds.ServerProblem, "status",
                    plan.Code == null ? s.ProblemUnknown : message,
                    LiveRegion: true),
            };
            // Only three action kinds map to a button label. Any other kind leaves action null,
            // and the tree holds just the status.
            var action = plan.Action.Kind switch {
                NativeProblemActionKind.OpenNative => s.Manual,
                NativeProblemActionKind.OpenWeb => s.OpenWeb,
                NativeProblemActionKind.RequestOwner => s.RequestOwner,
                _ => null,
            };
            if (action is not null)
            {
                tree.Add(new(
                    UipIds.ServerProblemAction, "button", action,
                    MinHeight: ControlContracts.MinTarget, Focusable: true));
            }
            return tree;
        }

        public static IReadOnlyList<UiElementSpec> InputForm(
            FormStrings s, InputFormFlow flow,
            Func<InputField, string> fieldLabel, DateTimeOffset now)
        {
            var form = flow.Form;
            var tree = new List<UiElementSpec> {
                new(UipIds.Form, "group", s.Title),
            };
            // StepIndex is zero-based, so index 1 of 3 reads "2/3". Single-step forms get no
            // counter.
            if (form.StepTotal > 1)
            {
                // Только счётчик шагов ("2/3").
                tree.Add(new(UipIds.Step, "text", $"{form.StepIndex + 1}/{form.StepTotal}"));
            }
            // Expiry comes either from the flow phase or from the form's own deadline checked
            // against now. Either one locks the form.
            var expired = flow.Phase == InputFormPhase.Expired || form.Expired(now);
            // At most one of these three statuses is added, in priority order expired, stale,
            // field issues. The stale status reuses the Expired text under its own id. The issue
            // summary needs both an issue tied to a field and the Editing phase.
            if (expired)
            {
                tree.Add(new(UipIds.Expired, "status", s.Expired, LiveRegion: true));
            }
            else if (form.Stale)
            {
                tree.Add(new(UipIds.Stale, "status", s.Expired, LiveRegion: true));
            }
            else if (form.Issues.Any(i => i.Field is not null) && flow.Phase == InputFormPhase.Editing)
            {
                tree.Add(new(UipIds.ServerIssues, "status", s.IssueText("invalid"),
                    LiveRegion: true));
            }
            // The network status is independent of the chain above and can appear alongside one of
            // those statuses.
            if (flow.Phase == InputFormPhase.NetworkFailed)
            {
                tree.Add(new(UipIds.Network, "status", s.NetworkFailed, LiveRegion: true));
            }
            // The pattern binds as !expired && (Editing or NetworkFailed), so fields stay editable
            // after a network failure but lock in every other phase and once expired.
            var enabled = !expired && flow.Phase is InputFormPhase.Editing or InputFormPhase.NetworkFailed;
            foreach (var field in form.Fields)
            {
                var label = fieldLabel(field);
                // A complex editable field becomes plain text telling the user to continue
                // manually. The continue skips its role, radios and per-field issue.
                if (field.Complex && !field.Readonly)
                {
                    tree.Add(new(UipIds.Field(field.Name), "text", $"{label}. {s.ManualHint}"));
                    continue;
                }
                // Read-only wins over control type, so a read-only enum is plain text with no
                // radios. Read-only fields get the read-only mark, editable required ones get the
                // required mark, and others get none.
                var role = field.Readonly ? "text"
                           : field.Control == InputControl.Enum ? "radiogroup" : "edit";
                var marks = field.Readonly ? $" · {s.Readonly}"
                            : field.Required ? $" · {s.Required}" : "";
                tree.Add(new(
                    UipIds.Field(field.Name), role, $"{label}{marks}",
                    MinHeight: field.Readonly ? 0 : ControlContracts.MinTarget,
                    Focusable: !field.Readonly,
                    Enabled: enabled && !field.Readonly));
                // Each enum option becomes its own radio right after the group. The radio follows
                // the form-wide enabled flag.
                if (field.Control == InputControl.Enum && !field.Readonly)
                {
                    foreach (var option in field.EnumValues)
                    {
                        tree.Add(new(
                            $"{UipIds.Field(field.Name)}-{option}", "radio", option,
                            MinHeight: ControlContracts.MinTarget, Focusable: true, Enabled: enabled));
                    }
                }
                // Per-field issues come from flow.Issues, not form.Issues, and only the first
                // issue matching the field name is shown.
                var issue = flow.Issues.FirstOrDefault(i => i.Field == field.Name);
                if (issue is not null)
                {
                    tree.Add(new(UipIds.FieldIssue(field.Name), "status",
                        s.IssueText(issue.Code), LiveRegion: true));
                }
            }
            // The unsupported note is added only when at least one complex field is both editable
            // and required.
            if (form.ComplexFields.Count > 0)
            {
                if (form.Fields.Any(x => x.Complex && !x.Readonly && x.Required))
                {
                    tree.Add(new(UipIds.Unsupported, "text", s.ManualHint));
                }
            }
            var sending = flow.Phase == InputFormPhase.Sending;
            // Submit is hidden once expired. While sending, it stays visible with the sending
            // label but disabled.
            if (form.CanSubmit && !expired)
            {
                tree.Add(new(UipIds.Submit, "button", sending ? s.Sending : s.Submit,
                    MinHeight: ControlContracts.MinTarget, Focusable: true,
                    Enabled: enabled && !sending));
            }
            // The manual route is offered only if a target exists and the form cannot be finished
            // here: it cannot submit, has complex fields, or is expired.
            if (form.ManualTarget is not null && (!form.CanSubmit || form.ComplexFields.Count > 0 || expired))
            {
                tree.Add(new(UipIds.Manual, "button", s.Manual,
                    MinHeight: ControlContracts.MinTarget, Focusable: true));
            }
            // Cancel is always present and is disabled only while sending. The preview note always
            // closes the tree.
            tree.Add(new(UipIds.Cancel, "button", s.Cancel,
                MinHeight: ControlContracts.MinTarget, Focusable: true, Enabled: !sending));
            tree.Add(new(UipIds.PreviewNote, "text", s.NoConfirmHere));
            return tree;
        }

        /// <summary>Каноническое текстовое представление дерева для сравнения.</summary>
        public static string Preview(IEnumerable<UiElementSpec> elements) =>
            string.Join('\n', elements.Select(e => string.Create(CultureInfo.InvariantCulture,
                $"{e.Id}\t{e.Role}\t{(e.Focusable ? "focus" : "-")}\t{(e.Enabled ? "on" : "off")}\t{e.MinHeight:0}\t{e.Label}")));
    }
}
