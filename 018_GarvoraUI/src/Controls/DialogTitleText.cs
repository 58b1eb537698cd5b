using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace Garvora.UI.Controls;

/// <summary>
/// Заголовок диалога с UIA-семантикой Heading уровня 1: экранный диктор читает его как
/// заголовок. Вынесен подклассом: уровень заголовка фиксирован, а DependencyProperty
/// с одним значением ради этого — лишнее.
/// </summary>
public sealed class DialogTitleText : TextBlock
{
    protected override AutomationPeer OnCreateAutomationPeer() => new DialogTitleTextAutomationPeer(this);

    /// <summary>
    /// Peer явно отдаёт элемент управления с заголовком уровня 1.
    /// </summary>
    private sealed class DialogTitleTextAutomationPeer(TextBlock owner) : TextBlockAutomationPeer(owner)
    {
        /// <summary>
        /// Keeps the title in the control view so it can be reached by heading navigation.
        /// </summary>
        protected override bool IsControlElementCore() => true;
        protected override System.Windows.Automation.AutomationHeadingLevel GetHeadingLevelCore() =>
            System.Windows.Automation.AutomationHeadingLevel.Level1;
    }
}
