/*
 * Shows the decision panel for a scanned code with no product match, rebuilding all its content
 * from UnknownPanelModel on every Changed event. Loading starts the model's global search. Online,
 * the panel shows searching, found or none from the model's state; offline, it shows the
 * queued-for-later caption in warning color. Create and attach are enabled by the model's
 * CanCreate, and an env create block adds a danger caption saying why. The buttons only forward to
 * the host's callbacks.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Garvora.Tsd.Lookup;
using Garvora.Tsd.UI.Common;
using Garvora.Tsd.UI.Lookup;

namespace Garvora.Tsd.UI.Lookup;

/// <summary>The unknown-article decision panel: create / attach / discard, with the global search result
/// or, offline, a wait-for-sync caption.</summary>
internal sealed class UnknownPanelView : UserControl
{
    private readonly UnknownPanelModel _model;
    private readonly LookupEnv _env;
    private readonly Action<GlobalHint?> _onCreate;
    private readonly Action _onAttach, _onDiscard;

    public UnknownPanelView(UnknownPanelModel model, LookupEnv env, Action<GlobalHint?> onCreate, Action onAttach, Action onDiscard)
    {
        _model = model; _env = env; _onCreate = onCreate; _onAttach = onAttach; _onDiscard = onDiscard;
        IsTabStop = false;
        AutomationProperties.SetAutomationId(this, "tsd-lookup-unknown");
        // Changed may be raised off the UI thread, so Render is marshalled through LookupUi.Ui.
        model.Changed += () => LookupUi.Ui(this, Render);
        // Loaded can fire again if the control re-enters the visual tree, and each time starts
        // another search.
        Loaded += async (_, _) => await model.SearchGlobalAsync();
        // Renders once up front so content exists before Loaded and before the first Changed.
        Render();
    }

    private void Render()
    {
        var col = new StackPanel();
        col.Children.Add(TsdUx.Text(Strings.LookupStrings.UnknownTitle(_model.Result.Code), "Garvora.Text.Title", bold: true));

        // Online state is checked first; offline skips the search states entirely.
        UIElement search = _env.Online()
            ? _model.Searching
                ? TsdUx.Text(Strings.LookupStrings.SearchingGlobal, "Garvora.Text.Body")
                : _model.Hint is { } h
                    ? Tagged(TsdUx.Text(Strings.LookupStrings.GlobalFound(h.Title), "Garvora.Text.Body"), "tsd-lookup-global")
                    : TsdUx.Text(Strings.LookupStrings.GlobalNone, "Garvora.Text.Body")
            : LookupUi.Colored(Strings.LookupStrings.QueuedForLater, LookupUi.Warning);
        ((FrameworkElement)search).Margin = new System.Windows.Thickness(0, 6, 0, 12);
        col.Children.Add(search);

        // The block is actionless, so say WHY and say it in the screen's own voice.
        if (_env.CreateBlock() is { } block)
        {
            // NoRight gets its own text, and every other block kind shows CreateDisabled.
            var t = LookupUi.Colored(block == LookupCreateBlock.NoRight ? Strings.LookupStrings.NoRightCreate : Strings.LookupStrings.CreateDisabled, LookupUi.Danger);
            t.Margin = new System.Windows.Thickness(0, 0, 0, 8);
            col.Children.Add(t);
        }

        bool enabled = _model.CanCreate;
        // The hint is read at click time, so a search that finishes after this render is still
        // passed on.
        var create = TsdUx.Button(Strings.LookupStrings.CreateProduct, "tsd-lookup-create", () => _onCreate(_model.Hint), ButtonKind.Primary, enabled);
        create.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        var attach = TsdUx.Button(Strings.LookupStrings.AttachToProduct, "tsd-lookup-attach", _onAttach, enabled: enabled);
        attach.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        attach.Margin = new System.Windows.Thickness(0, 8, 0, 0);
        // Discard stays enabled whatever CanCreate says.
        var discard = LookupUi.TextButton(Strings.LookupStrings.Discard, "tsd-lookup-discard", _onDiscard);
        discard.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        col.Children.Add(create); col.Children.Add(attach); col.Children.Add(discard);
        Content = col;
    }

    /// <summary>
    /// Sets an automation id and, for a TextBlock, a name copied from its text.
    /// </summary>
    private static UIElement Tagged(FrameworkElement e, string id)
    {
        AutomationProperties.SetAutomationId(e, id);
        if (e is TextBlock t)
        {
            AutomationProperties.SetName(e, t.Text);
        }

        return e;
    }
}
