/*
 * Builds the guest inbox page around one GuestInboxController, which holds all state. The controls
 * only forward picks and actions, and every Changed re-renders them from inbox.State on the UI
 * thread. The left list shows the visible conversations. The right pane shows the open
 * conversation with its header, assignment and status actions, a ticket row shown only for
 * tickets, the thread and a composer. Loaded reads the locations, starts the inbox with the
 * current email and brings it to the foreground; Unloaded stops it.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Garvora.Business.Data;
using Garvora.Business.Locations;
using Garvora.Chat;
using Garvora.Chat.Guest;
using Garvora.UI.Controls;
using Microsoft.Win32;

namespace Garvora.App.Business;

/// <summary>
/// The guest-chat route (team chat, guests tab): the operator inbox (<see cref="GuestInboxController"/>) of the
/// owner's locations by view and search; the conversation opened is read, answered, noted or sent a file, assigned,
/// resolved, reopened or snoozed, and a ticket's subject and category kept. The refresh socket and the operator
/// heartbeat run while the page shows and stop with it.
/// </summary>
internal sealed class GuestChatPage : DockPanel
{
    public GuestChatPage(BusinessEnv env, HttpClient http)
    {
        Margin = new Thickness(16);
        // API transport and socket both use the sessions; the brand URLs are read through lambdas,
        // so the current brand values are used whenever they are called.
        var inbox = new GuestInboxController(new GuestChatApi(new HttpGuestChatTransport(env.Sessions, http)),
            new GuestChatSocket(env.Sessions, () => env.Brand.WsUrl, () => env.Brand.AdminWebBase));
        var locations = new ComboBox { DisplayMemberPath = nameof(GuestChatLocation.Name), MinWidth = 160, Margin = new Thickness(0, 0, 8, 0) };
        locations.SelectionChanged += async (_, _) =>
        {
            // The id check skips a reload when Render sets SelectedItem to the location already
            // active.
            if (locations.SelectedItem is GuestChatLocation l && l.Id != inbox.State.LocationId) await inbox.SelectLocationAsync(l.Id);
        };
        var views = new ComboBox { ItemsSource = Enum.GetValues<GuestInboxView>(), SelectedItem = GuestInboxView.Open, Margin = new Thickness(0, 0, 8, 0) };
        views.SelectionChanged += (_, _) => inbox.SelectView((GuestInboxView)views.SelectedItem);
        var search = RoutePage.Field();
        search.TextChanged += (_, _) => inbox.SetSearch(search.Text);
        var online = new CheckBox { Content = "Online", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        // Checked means online; Render sets the box from whether State.MyStatus is "online".
        online.Click += async (_, _) => await inbox.SetMyStatusAsync(online.IsChecked == true);
        var notice = RoutePage.Label();
        RoutePage.Bar(this, locations, views, RoutePage.Label("Search"), search, online,
            RoutePage.Act("Refresh", () => inbox.RefreshAsync()), notice, RoutePage.Act("OK", inbox.ClearNotice));

        var list = new ListBox { Width = 320 };
        list.SelectionChanged += async (_, _) =>
        {
            // Items are tagged with conversation ids; the active one is not reopened when Render
            // reselects it.
            if ((list.SelectedItem as ListBoxItem)?.Tag is string id && id != inbox.State.ActiveId) await inbox.OpenAsync(id);
        };
        DockPanel.SetDock(list, Dock.Left);
        Children.Add(list);

        var assignee = new ComboBox { MinWidth = 160, Margin = new Thickness(0, 0, 8, 0) };
        var snooze = new ComboBox { ItemsSource = Enum.GetValues<GuestInboxLogic.SnoozePreset>(), SelectedIndex = 0, Margin = new Thickness(0, 0, 8, 0) };
        var subject = RoutePage.Field();
        var category = new ComboBox { DisplayMemberPath = nameof(GuestSupportCategory.Name), MinWidth = 120, Margin = new Thickness(0, 0, 8, 0) };
        // A category pick goes to the controller at once; Save ticket reads it back from State
        // rather than from the combo box.
        category.SelectionChanged += (_, _) => { if (category.SelectedItem is GuestSupportCategory c) inbox.SetTicketCategory(c.Id); };
        var ticket = RoutePage.Row(RoutePage.Label("Ticket"), subject, category, RoutePage.Act("Save ticket", async () =>
        {
            // The subject is trimmed; an error shows its code and field in the notice, and success
            // clears the notice.
            var error = await inbox.UpdateTicketAsync(new GuestTicketDraft { Subject = subject.Text.Trim(), Category = inbox.State.TicketCategory });
            notice.Text = error is { } e ? $"{e.Code} {e.Field}" : "";
        }));
        var actions = RoutePage.Row(
            RoutePage.Act("Take", inbox.TakeMineAsync), RoutePage.Act("Unassign", inbox.UnassignAsync), assignee,
            RoutePage.Act("Assign", () => assignee.SelectedItem is string email ? inbox.AssignAsync(email) : Task.CompletedTask),
            RoutePage.Act("Resolve", () => inbox.SetStatusAsync(GuestChatStatus.Resolved)),
            RoutePage.Act("Reopen", () => inbox.SetStatusAsync(GuestChatStatus.Open)),
            snooze, RoutePage.Act("Snooze", () => inbox.SnoozeAsync((GuestInboxLogic.SnoozePreset)snooze.SelectedItem)),
            RoutePage.Act("Unsnooze", inbox.UnsnoozeAsync), RoutePage.Act("Close", inbox.Close));
        var reply = new TextBox { AcceptsReturn = true, Height = 60, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        // Send and Add note share one box: the text is taken and the box emptied before the await,
        // and asNote decides whether it goes as a note.
        async Task Send(bool asNote) { var text = reply.Text; reply.Text = ""; await inbox.SendAsync(text, asNote); }
        var compose = RoutePage.Row(RoutePage.Act("Send", () => Send(false)), RoutePage.Act("Add note", () => Send(true)),
            RoutePage.Act("Send file", async () =>
            {
                var pick = new OpenFileDialog();
                if (pick.ShowDialog() != true) return;
                // MIME type from the lowercased extension, e.g. "Photo.JPG" gives "jpg" and so
                // image/jpeg; anything unlisted goes as application/octet-stream.
                var ext = Path.GetExtension(pick.FileName).TrimStart('.').ToLowerInvariant();
                var mime = ext switch { "png" => "image/png", "jpg" or "jpeg" => "image/jpeg", "webp" => "image/webp", "pdf" => "application/pdf", _ => "application/octet-stream" };
                await inbox.SendAttachmentAsync(await File.ReadAllBytesAsync(pick.FileName), mime, Path.GetFileName(pick.FileName));
            }));
        var header = new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap };
        var thread = new ListBox();
        var top = new StackPanel { Children = { header, actions, ticket } };
        var bottom = new StackPanel { Children = { reply, compose } };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        var conversation = new DockPanel { Margin = new Thickness(12, 0, 0, 0), Children = { top, bottom, thread } };
        var body = new ContentControl();
        Children.Add(body);

        void Render()
        {
            var s = inbox.State;
            // ItemsSource is reassigned only when the list instance changes, so the picker isn't
            // reset on every render.
            if (!ReferenceEquals(locations.ItemsSource, s.Locations)) locations.ItemsSource = s.Locations;
            locations.SelectedItem = s.Location;
            online.IsChecked = s.MyStatus == "online";
            // The notice gains " (offline)" whenever State reports no connection.
            notice.Text = s.Notice + (s.Connected ? "" : " (offline)");
            list.ItemsSource = s.Visible.Select(e => new ListBoxItem
            {
                Tag = e.ConversationId, IsSelected = e.ConversationId == s.ActiveId,
                Content = $"{(e.Visitor.Name.Length > 0 ? e.Visitor.Name : e.Visitor.VisitorId)} · {e.Status}"
                    + (e.UnreadByOperator > 0 ? $" · {e.UnreadByOperator} new" : "") + (e.Assignee.Length > 0 ? " · " + e.Assignee : "")
                    + (e.Ticket is { } t ? " · ticket" : "") + "\n" + e.LastMessage,
            }).ToList();
            // With no open conversation: a spinner while it or the inbox loads, else an empty
            // state that says chat is off when ChatEnabled is false.
            body.Content = s.Conversation is null
                ? s.ConversationLoading || s.Loading ? new LoadingBox() : new EmptyState { Title = s.ChatEnabled == false ? "Chat is off for this location" : "No conversation open" }
                : conversation;
            // The remaining controls sit in the conversation pane and are filled only when a
            // conversation is open.
            if (s.Conversation is not { } open) return;
            header.Text = $"{open.Visitor.Name} {open.Visitor.Phone} {open.Visitor.Email} · {open.Status}"
                + (open.Assignee.Length > 0 ? " · " + open.Assignee : "") + (open.SnoozedUntil.Length > 0 ? " · snoozed until " + open.SnoozedUntil : "");
            assignee.ItemsSource = s.AssignCandidates;
            ticket.Visibility = s.ActiveIsTicket ? Visibility.Visible : Visibility.Collapsed;
            // The subject is not overwritten while the keyboard focus is in it, so typing survives
            // a re-render.
            if (s.ActiveTicket is { } t && !subject.IsKeyboardFocusWithin) subject.Text = t.Subject;
            category.ItemsSource = s.TicketCategories;
            category.SelectedItem = s.TicketCategories.FirstOrDefault(c => c.Id == s.TicketCategory);
            ticket.IsEnabled = !s.TicketSaving;
            // Actions and composer are locked while the controller is busy or uploading.
            actions.IsEnabled = compose.IsEnabled = !s.Busy && !s.Uploading;
            thread.ItemsSource = s.Thread.Select(m => $"{m.Type} · {m.SenderName}: {m.Content}"
                + (m.Attachment is { } a ? $" [{a.Name}]" : "") + (m.MessageId.StartsWith(GuestMessage.PendingPrefix) ? " (sending)" : "")).ToList();
        }
        inbox.Changed += _ => this.OnUi(Render);
        Loaded += async (_, _) =>
        {
            // rows stays empty if no snapshot arrives, and the inbox then starts with no
            // locations; each location's domain name falls back to its S3 prefix.
            IReadOnlyList<LocationInfo> rows = [];
            await new LocationsRepository(env).LoadLocationsAsync(snap => rows = snap.Value);
            await inbox.StartAsync(await env.Sessions.CurrentEmailAsync() ?? "",
                rows.Select(l => new GuestChatLocation(l.Id, l.DisplayName, l.DomainName ?? l.S3Prefix)).ToList());
            inbox.OnForeground();
        };
        Unloaded += async (_, _) => await inbox.StopAsync();
    }
}
