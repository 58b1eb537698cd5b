using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace Garvora.UI.Controls;

/// <summary>
/// Peer диалога: тип Window с признаком диалога; имя — заголовок, справка — текст
/// сообщения из <see cref="GarvoraDialog.MessageText"/>, если явные не заданы.
/// </summary>
public sealed class GarvoraDialogAutomationPeer : FrameworkElementAutomationPeer
{
    public GarvoraDialogAutomationPeer(GarvoraDialog owner) : base(owner)
    {
    }

    /// <summary>
    /// The cast always succeeds because the constructor only accepts a GarvoraDialog.
    /// </summary>
    private GarvoraDialog Dialog => (GarvoraDialog)Owner;

    protected override string GetClassNameCore() => "GarvoraDialog";

    /// <summary>
    /// Диалог отдаётся как Window; признак диалога — <see cref="IsDialogCore"/>.
    /// </summary>
    protected override AutomationControlType GetAutomationControlTypeCore() =>
        AutomationControlType.Window;

    /// <summary>
    /// Без явного <c>AutomationId</c> — «dialog», чтобы тесты не искали диалог по заголовку,
    /// привязанному к текущему языку.
    /// </summary>
    protected override string GetAutomationIdCore() =>
        base.GetAutomationIdCore() is { Length: > 0 } id ? id : "dialog";
    /// <summary>
    /// An explicit AutomationProperties.Name wins over the title.
    /// </summary>
    protected override string GetNameCore() =>
        AutomationProperties.GetName(Owner) is { Length: > 0 } name ? name : Dialog.Title ?? "";
    /// <summary>
    /// An explicit help text wins; otherwise the message is read from the content, which is what
    /// Announce reports.
    /// </summary>
    protected override string GetHelpTextCore() =>
        AutomationProperties.GetHelpText(Owner) is { Length: > 0 } help ? help : Dialog.MessageText();
    /// <summary>
    /// Screen readers treat this as a modal dialog even though it is an overlay and not a real
    /// window.
    /// </summary>
    protected override bool IsDialogCore() => true;
    protected override bool IsControlElementCore() => true;
    /// <summary>
    /// Both flags make the dialog appear in the control and content views of the UIA tree.
    /// </summary>
    protected override bool IsContentElementCore() => true;
}
