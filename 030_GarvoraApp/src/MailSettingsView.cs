/*
 * Draws mail's notification settings from _store.State and redraws them on every store change
 * while the view is loaded. It subscribes on Loaded and unsubscribes on Unloaded, so a detached
 * view stops redrawing. On each load it fetches the mailboxes only when none are known, and then
 * the notification settings. Each button sends one change through Save, which records whether it
 * failed and redraws. The store's own Changed event brings in any rolled-back state.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Mail.Api;
using Garvora.Mail.Store;
using Garvora.Mail.UI.Strings;

namespace Garvora.App;

/// <summary>
/// Mail's notification settings over <see cref="MailStore"/> (<c>LoadNotifyAsync</c>, <c>SetNotifyModeAsync</c>,
/// <c>SetNotifyPreviewAsync</c>): a mode a mailbox (all, inbox, off) and the notification's preview; each change is
/// sent at once, and the store rolls it back when it fails. Back returns to the inbox.
/// </summary>
internal sealed class MailSettingsView : ContentControl
{
    /// <summary>
    /// Labels are stored as functions, so the localized text is read on every Draw rather than
    /// fixed when the type initializes.
    /// </summary>
    private static readonly (string Mode, Func<string> Label)[] Modes =
    [
        (MailNotifyModes.All, () => MailStrings.SettingsModeAll),
        (MailNotifyModes.Inbox, () => MailStrings.SettingsModeInbox),
        (MailNotifyModes.Off, () => MailStrings.SettingsModeOff),
    ];

    /// <summary>The preview formats the store names (none/mailbox/full).</summary>
    private static readonly string[] Previews = ["none", "mailbox", "full"];

    private readonly MailStore _store;
    private readonly Action _back;
    /// <summary>
    /// _saveFailed outlives redraws caused by store changes. It is reset only by the next Save
    /// result.
    /// </summary>
    private bool _saveFailed;

    public MailSettingsView(MailStore store, Action back)
    {
        _store = store;
        _back = back;
        // The same delegate instance has to be kept so that Unloaded can remove exactly the
        // handler that Loaded added.
        Action<MailState> changed = _ => Dispatcher.BeginInvoke(Draw);
        Loaded += (_, _) => store.Changed += changed;
        Unloaded += (_, _) => store.Changed -= changed;
        Loaded += async (_, _) =>
        {
            // Mailboxes are refreshed before the notification settings are loaded, and only when
            // the state has none yet.
            if (!store.State.HasMailboxes) await store.RefreshMailboxesAsync();
            await store.LoadNotifyAsync();
        };
        // On this first draw Notify is normally still null, so the load-error text and Retry show
        // until LoadNotifyAsync fills it in.
        Draw();
    }

    private void Draw()
    {
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(Button(MailStrings.SettingsBack, _back));
        panel.Children.Add(Text(MailStrings.SettingsTitle, 18));
        var notify = _store.State.Notify;
        // With no notification settings, only Back, the title, the error and Retry are drawn, and
        // the method stops early.
        if (notify is null)
        {
            panel.Children.Add(Text(MailStrings.SettingsLoadError));
            panel.Children.Add(Button(MailStrings.SettingsRetry, () => _ = _store.LoadNotifyAsync()));
            Content = panel;
            return;
        }
        panel.Children.Add(Text(MailStrings.SettingsMailboxesTitle, 15));
        if (_store.State.Mailboxes.Count == 0) panel.Children.Add(Text(MailStrings.SettingsNoMailboxes));
        foreach (var box in _store.State.Mailboxes)
        {
            var row = new WrapPanel();
            row.Children.Add(Text(box.Address));
            foreach (var (mode, label) in Modes)
                row.Children.Add(Button((notify.ModeFor(box.MailboxId) == mode ? "✓ " : "") + label(),
                    () => Save(_store.SetNotifyModeAsync(box.MailboxId, mode))));
            panel.Children.Add(row);
        }
        panel.Children.Add(Text(MailStrings.SettingsPreview, 15));
        var previews = new WrapPanel();
        foreach (var preview in Previews)
            previews.Children.Add(Button((notify.Prefs.Preview == preview ? "✓ " : "") + preview,
                () => Save(_store.SetNotifyPreviewAsync(preview))));
        panel.Children.Add(previews);
        if (_saveFailed) panel.Children.Add(Text(MailStrings.SettingsSaveError));
        Content = new ScrollViewer { Content = panel };
    }

    private async void Save(Task<bool> change)
    {
        // A false result from the store sets the failure flag and a true result clears it. The
        // redraw then shows or hides the save-error line.
        _saveFailed = !await change;
        Draw();
    }

    private static TextBlock Text(string text, double size = 13) =>
        new() { Text = text, FontSize = size, Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };

    private static Button Button(string text, Action click)
    {
        var button = new Button { Content = text, Margin = new Thickness(4), Padding = new Thickness(10, 4, 10, 4) };
        button.Click += (_, _) => click();
        return button;
    }
}
