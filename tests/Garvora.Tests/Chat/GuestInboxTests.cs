/*
 * Drives the guest chat inbox end to end through ChatRig. The rig writes guest messages into
 * conversations at the Cafe and Bar locations and exposes the operator's Inbox, whose State
 * snapshot the facts read. Most inbox actions send a change to the server, and RefreshAsync then
 * re-reads it. So checks after a refresh test what the server kept, and checks before one test
 * local state such as Pending, notices or a rollback. Views filter the entries by status,
 * assignee, snooze and ticket. The auth collection keeps these facts in series with the other
 * members of that collection.
 */
using Garvora.Chat.Guest;
using Garvora.Tests.Auth;

namespace Garvora.Tests.Chat;

[Collection(AuthCollection.Name)]
public sealed class GuestInboxTests
{
    [Fact]
    public async Task Inbox_lists_the_location_s_guest_conversations_by_view()
    {
        await using var rig = await ChatRig.StartAsync();
        var olga = await rig.GuestWritesAsync(ChatRig.Cafe, "v-olga", "Olga", "Is the terrace open?");
        var ivan = await rig.GuestWritesAsync(ChatRig.Bar, "v-ivan", "Ivan", "Table for two?");

        // Both locations are given, yet only the Cafe conversation is visible. The list is scoped
        // to one selected location, the first one given, until SelectLocationAsync changes it.
        await rig.Inbox.StartAsync(ChatRig.Me, [ChatRig.Cafe, ChatRig.Bar]);
        var s = rig.Inbox.State;
        Assert.True(s.Loaded);
        var row = Assert.Single(s.Visible);
        // The new conversation has one message the operator hasn't read, which is also the badge
        // count.
        Assert.Equal((olga, "Olga", "Is the terrace open?", 1), (row.ConversationId, row.Visitor.Name, row.LastMessage, row.UnreadByOperator));
        Assert.Equal(1, s.Badge);

        // Mine is empty because nobody has taken the conversation.
        rig.Inbox.SelectView(GuestInboxView.Mine);
        Assert.Empty(rig.Inbox.State.Visible);

        // After switching to the Bar, the Unassigned view shows only the Bar conversation.
        await rig.Inbox.SelectLocationAsync(ChatRig.Bar.Id);
        rig.Inbox.SelectView(GuestInboxView.Unassigned);
        Assert.Equal(ivan, Assert.Single(rig.Inbox.State.Visible).ConversationId);
    }

    [Fact]
    public async Task Opened_conversation_takes_a_reply_and_refuses_an_empty_one()
    {
        await using var rig = await ChatRig.StartAsync();
        var cid = await rig.GuestWritesAsync(ChatRig.Cafe, "v-olga", "Olga", "Is the terrace open?");
        await rig.OpenAsync(cid);
        Assert.Equal("Is the terrace open?", Assert.Single(rig.Inbox.State.Thread).Content);
        // Opening the conversation brings its operator unread count to zero.
        Assert.Equal(0, rig.Inbox.State.ActiveEntry!.UnreadByOperator);

        // A reply of only whitespace is dropped before it is queued, so Pending stays empty.
        await rig.Inbox.SendAsync("   ", asNote: false);
        Assert.Empty(rig.Inbox.State.Pending);

        // Replies are trimmed and held in Pending until the re-read after RefreshAsync finds them
        // in the thread.
        await rig.Inbox.SendAsync(" Yes, until 22:00 ", asNote: false);
        Assert.Equal("Yes, until 22:00", Assert.Single(rig.Inbox.State.Pending).Message.Content);

        await rig.Inbox.RefreshAsync();
        var s = rig.Inbox.State;
        Assert.Empty(s.Pending);
        Assert.Equal(
            [(GuestMessageType.Incoming, "Is the terrace open?"), (GuestMessageType.Outgoing, "Yes, until 22:00")],
            s.Thread.Select(m => (m.Type, m.Content)));
        Assert.Equal("Yes, until 22:00", s.ActiveEntry!.LastMessage);
        Assert.Equal(0, s.ActiveEntry.UnreadByOperator);
    }

    [Fact]
    public async Task Note_is_stored_as_a_note_of_the_operator()
    {
        await using var rig = await ChatRig.StartAsync();
        var cid = await rig.GuestWritesAsync(ChatRig.Cafe, "v-olga", "Olga", "My order is late");
        await rig.OpenAsync(cid);

        // A note is kept in the thread as type Note with the operator as sender, and the list
        // entry reports note as its last message type.
        await rig.Inbox.SendAsync("Call the courier", asNote: true);
        await rig.Inbox.RefreshAsync();

        var s = rig.Inbox.State;
        Assert.Empty(s.Pending);
        var note = s.Thread[^1];
        Assert.Equal((GuestMessageType.Note, "Call the courier", ChatRig.Me), (note.Type, note.Content, note.SenderName));
        Assert.Equal("note", s.ActiveEntry!.LastMessageType);
    }

    [Fact]
    public async Task Attachment_is_uploaded_and_sent_and_a_wrong_type_is_refused()
    {
        await using var rig = await ChatRig.StartAsync();
        var cid = await rig.GuestWritesAsync(ChatRig.Cafe, "v-olga", "Olga", "Where are you?");
        await rig.OpenAsync(cid);
        byte[] map = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];

        // A zip is refused by type, and a PNG one byte over MediaMaxBytes is refused by size. Each
        // sets only a notice.
        await rig.Inbox.SendAttachmentAsync([1, 2], "application/zip", "map.zip");
        Assert.Equal(GuestInboxNotice.FileType, rig.Inbox.State.Notice);
        await rig.Inbox.SendAttachmentAsync(new byte[GuestChatLimits.MediaMaxBytes + 1], "image/png", "big.png");
        Assert.Equal(GuestInboxNotice.FileTooLarge, rig.Inbox.State.Notice);

        // The trailing 40 and 30 come back as the attachment's W and H. Its size, 7, is the byte
        // length of the data.
        await rig.Inbox.SendAttachmentAsync(map, "image/png", "map.png", 40, 30);
        await rig.Inbox.RefreshAsync();

        var s = rig.Inbox.State;
        Assert.False(s.Uploading);
        Assert.Equal(2, s.Thread.Count);
        var a = s.Thread[^1].Attachment!;
        Assert.Equal(("image", "map.png", "image/png", 7L, 40, 30), (a.Kind, a.Name, a.Mime, a.Size, a.W, a.H));
        // Fetching MediaUrl, built from the state's base URL and the attachment key, returns the
        // uploaded bytes unchanged.
        Assert.Equal(map, await rig.Http.GetByteArrayAsync(GuestInboxLogic.MediaUrl(s.MediaBaseUrl, a.Key)));
    }

    [Fact]
    public async Task Take_assign_and_unassign_are_kept_by_the_server()
    {
        await using var rig = await ChatRig.StartAsync();
        var cid = await rig.GuestWritesAsync(ChatRig.Cafe, "v-olga", "Olga", "Hello");
        await rig.OpenAsync(cid);

        // Taking the conversation assigns it to the operator, so it appears under Mine.
        await rig.Inbox.TakeMineAsync();
        await rig.Inbox.RefreshAsync();
        rig.Inbox.SelectView(GuestInboxView.Mine);
        Assert.Equal(ChatRig.Me, Assert.Single(rig.Inbox.State.Visible).Assignee);
        Assert.Equal(ChatRig.Me, rig.Inbox.State.Conversation!.Assignee);

        // Assigning to another address drops it from Mine, and that address is then listed among
        // the assign candidates.
        await rig.Inbox.AssignAsync("boris@garvora.test");
        await rig.Inbox.RefreshAsync();
        Assert.Empty(rig.Inbox.State.Visible);
        Assert.Equal("boris@garvora.test", rig.Inbox.State.ActiveEntry!.Assignee);
        Assert.Contains("boris@garvora.test", rig.Inbox.State.AssignCandidates);

        await rig.Inbox.UnassignAsync();
        await rig.Inbox.RefreshAsync();
        rig.Inbox.SelectView(GuestInboxView.Unassigned);
        Assert.Equal(cid, Assert.Single(rig.Inbox.State.Visible).ConversationId);
        // Every assignment change is also written into the thread as an Activity message, in
        // order, such as assign: followed by the address, or unassign.
        Assert.Equal(["assign:" + ChatRig.Me, "assign:boris@garvora.test", "unassign"],
            rig.Inbox.State.Thread.Where(m => m.Type == GuestMessageType.Activity).Select(m => m.Content));
    }

    [Fact]
    public async Task Status_and_snooze_move_the_conversation_between_views()
    {
        await using var rig = await ChatRig.StartAsync();
        var cid = await rig.GuestWritesAsync(ChatRig.Cafe, "v-olga", "Olga", "Hello");
        await rig.OpenAsync(cid);
        // Lists the views whose counts are non-zero, in the order of GuestInboxViews.All.
        GuestInboxView[] ViewsHolding() =>
            [.. GuestInboxViews.All.Where(v => rig.Inbox.State.Counts[v].Total > 0)];

        await rig.Inbox.SetStatusAsync(GuestChatStatus.Pending);
        await rig.Inbox.RefreshAsync();
        Assert.Equal([GuestInboxView.Pending], ViewsHolding());
        // Moving to Pending sets PendingSince.
        Assert.NotEqual("", rig.Inbox.State.ActiveEntry!.PendingSince);

        await rig.Inbox.SetStatusAsync(GuestChatStatus.Open);
        // Reopening and then snoozing for an hour leaves the conversation only in Snoozed.
        // Unsnoozing puts it in both Unassigned and Open, since those views overlap.
        await rig.Inbox.SnoozeAsync(GuestInboxLogic.SnoozePreset.Hour);
        await rig.Inbox.RefreshAsync();
        Assert.Equal([GuestInboxView.Snoozed], ViewsHolding());

        await rig.Inbox.UnsnoozeAsync();
        await rig.Inbox.RefreshAsync();
        Assert.Equal([GuestInboxView.Unassigned, GuestInboxView.Open], ViewsHolding());

        await rig.Inbox.SetStatusAsync(GuestChatStatus.Resolved);
        await rig.Inbox.RefreshAsync();
        Assert.Equal([GuestInboxView.Resolved], ViewsHolding());
        Assert.Equal(GuestChatStatus.Resolved, rig.Inbox.State.Conversation!.Status);
    }

    [Fact]
    public async Task Refused_action_is_rolled_back_with_the_server_s_code()
    {
        await using var rig = await ChatRig.StartAsync();
        var cid = await rig.GuestWritesAsync(ChatRig.Cafe, "v-olga", "Olga", "Hello");
        await rig.OpenAsync(cid);

        // The server refuses this status with bad_status. The code becomes the notice, Busy is
        // cleared, and both the list entry and the conversation are rolled back to Open.
        await rig.Inbox.SetStatusAsync("archived");

        var s = rig.Inbox.State;
        Assert.Equal(("bad_status", false), (s.Notice, s.Busy));
        Assert.Equal(GuestChatStatus.Open, s.ActiveEntry!.Status);
        Assert.Equal(GuestChatStatus.Open, s.Conversation!.Status);
    }

    [Fact]
    public async Task Missing_conversation_and_missing_token_become_notices()
    {
        await using (var rig = await ChatRig.StartAsync())
        {
            // Opening an unknown id gives NotFound. Starting signed out yields the server's
            // unauthorized code as the notice.
            await rig.OpenAsync("no-such-conversation");
            Assert.Equal(GuestInboxNotice.NotFound, rig.Inbox.State.Notice);
        }
        await using (var signedOut = await ChatRig.StartAsync(signedIn: false))
        {
            await signedOut.Inbox.StartAsync(ChatRig.Me, [ChatRig.Cafe]);
            Assert.Equal("unauthorized", signedOut.Inbox.State.Notice);
        }
    }

    [Fact]
    public async Task Message_pushed_over_the_socket_refreshes_the_list()
    {
        await using var rig = await ChatRig.StartAsync();
        await rig.Inbox.StartAsync(ChatRig.Me, [ChatRig.Cafe, ChatRig.Bar]);
        // Waits for the socket to connect before checking that the list is empty.
        await ChatRig.UntilAsync(() => rig.Inbox.State.Connected);
        await Task.Delay(1000); // past the re-read that the connect itself signals
        Assert.Empty(rig.Inbox.State.Entries);

        var cid = await rig.GuestWritesAsync(ChatRig.Cafe, "v-olga", "Olga", "Anyone there?");

        // No RefreshAsync is called here, so the entry can only arrive through the socket push.
        await ChatRig.UntilAsync(() => rig.Inbox.State.Entries.Any(e => e.ConversationId == cid));
        Assert.Equal("Anyone there?", rig.Inbox.State.Visible.Single().LastMessage);
    }

    [Fact]
    public async Task Search_narrows_the_list_by_guest_message_and_ticket_number()
    {
        await using var rig = await ChatRig.StartAsync();
        var olga = await rig.GuestWritesAsync(ChatRig.Cafe, "v-olga", "Olga", "Is the terrace open?");
        var petr = await rig.GuestWritesAsync(ChatRig.Cafe, "v-petr", "Petr", "Do you deliver?");
        await rig.OpenAsync(petr);
        // Saving a ticket on the second conversation gives it a number that search can match after
        // a # sign.
        await rig.Inbox.UpdateTicketAsync(new GuestTicketDraft { Subject = "Delivery area" });
        await rig.Inbox.RefreshAsync();

        // Sets the search text and returns the ids then visible.
        string[] Found(string q)
        {
            rig.Inbox.SetSearch(q);
            return [.. rig.Inbox.State.Visible.Select(e => e.ConversationId)];
        }

        // Search ignores case on the guest name, matches message text, and matches a ticket by #
        // and number. An empty search shows both conversations.
        Assert.Equal([olga], Found("OLGA"));
        Assert.Equal([olga], Found("terrace"));
        Assert.Equal([petr], Found("#" + rig.Inbox.State.ActiveEntry!.Ticket!.Number));
        Assert.Equal(2, Found("").Length);
    }

    [Fact]
    public async Task Ticket_saved_on_a_conversation_shows_on_the_tickets_view()
    {
        await using var rig = await ChatRig.StartAsync();
        var cid = await rig.GuestWritesAsync(ChatRig.Cafe, "v-olga", "Olga", "My order is wrong");
        await rig.OpenAsync(cid);

        // A null result means the ticket was saved. Runs of spaces in the subject collapse to one,
        // the Order kind is stored as order, and the reference stays unverified.
        Assert.Null(await rig.Inbox.UpdateTicketAsync(new GuestTicketDraft
        {
            Subject = "Wrong   order", RefKind = GuestTicketRefKind.Order, RefId = "A12",
        }));
        await rig.Inbox.RefreshAsync();
        rig.Inbox.SelectView(GuestInboxView.Tickets);

        var s = rig.Inbox.State;
        Assert.Equal(cid, Assert.Single(s.Visible).ConversationId);
        Assert.Equal(("Wrong order", "order"), (s.ActiveEntry!.Ticket!.Subject, s.ActiveEntry.Ticket.RefKind));
        Assert.Equal(("A12", false), (s.ActiveTicket!.Ref!.Id, s.ActiveTicket.Ref.Verified));

        // Once it is a ticket, a subject is required.
        var error = await rig.Inbox.UpdateTicketAsync(new GuestTicketDraft());
        Assert.Equal("subject_required", error!.Code);
        // The refused update leaves the saved subject as it was.
        Assert.Equal("Wrong order", rig.Inbox.State.ActiveTicket!.Subject);
    }

    [Fact]
    public async Task Own_status_is_kept_by_the_server_and_read_back()
    {
        await using var rig = await ChatRig.StartAsync();
        await rig.Inbox.StartAsync(ChatRig.Me, [ChatRig.Cafe]);

        // Going offline sets MyStatus, and the single operator row shows the operator's email with
        // offline chosen, sourced from GuestChatApi.OperatorSource.
        await rig.Inbox.SetMyStatusAsync(online: false);
        var s = rig.Inbox.State;
        var row = Assert.Single(s.Operators);
        Assert.Equal(("offline", ChatRig.Me, "offline", GuestChatApi.OperatorSource), (s.MyStatus, row.Email, row.Chosen, row.Source));

        await rig.Inbox.SetMyStatusAsync(online: true);
        // Going online is reflected in both MyStatus and the row's Status.
        Assert.Equal(("online", "online"), (rig.Inbox.State.MyStatus, rig.Inbox.State.Operators.Single().Status));
    }
}
