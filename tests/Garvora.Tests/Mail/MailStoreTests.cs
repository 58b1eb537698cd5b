using System.Globalization;
using System.Text;
using Garvora.Core.Platform;
using Garvora.Mail.Api;
using Garvora.Mail.Logic;
using Garvora.Mail.Store;
using Garvora.Tests.Auth;

namespace Garvora.Tests.Mail;

[Collection(AuthCollection.Name)]
public sealed class MailStoreTests
{
    private const string Alice = "alice@garvora.test";
    private const string Bob = "bob@garvora.test";

    private static MailSendRequest Mail(MailStore from, string to, string subject, string text) => new()
    {
        MailboxId = from.State.MailboxId, To = to.Length > 0 ? [to] : [], Subject = subject, Text = text, Html = "",
    };

    /// <summary>Bob sends Alice a mail through his own store; Alice's store is started.</summary>
    private static async Task<(MailStore Alice, MailStore Bob)> ExchangeAsync(MailRig rig, string subject, string text)
    {
        var bob = rig.StoreFor(Bob, new MemorySecretStore());
        await bob.StartAsync(isAccountOwner: true);
        Assert.Equal(MailSendStatus.Sent, (await bob.SendAsync(Mail(bob, Alice, subject, text))).Status);
        var alice = rig.StoreFor(Alice, new MemorySecretStore());
        await alice.StartAsync(isAccountOwner: true);
        return (alice, bob);
    }

    [Fact]
    public async Task Mailboxes_are_listed_and_the_own_one_selected()
    {
        await using var rig = await MailRig.StartAsync(Alice, Bob);
        var store = rig.StoreFor(Alice, new MemorySecretStore());

        await store.StartAsync(isAccountOwner: true);

        var box = Assert.Single(store.State.Mailboxes);
        Assert.Equal(Alice, box.Address);
        Assert.Equal(box.MailboxId, store.State.MailboxId);
        Assert.True(store.State.Abilities.CanCompose);
    }

    [Fact]
    public async Task A_folder_is_listed_and_a_message_read()
    {
        await using var rig = await MailRig.StartAsync(Alice, Bob);
        var (alice, _) = await ExchangeAsync(rig, "Invoice 42", "Please find it below.");

        var row = Assert.Single(alice.State.Messages);
        Assert.Equal("Invoice 42", row.Subject);
        Assert.Equal(Bob, row.From);
        Assert.True(row.Unread);
        Assert.Equal(1, alice.State.Mailbox.UnreadCount);

        await alice.OpenMessageAsync(row.MessageId);

        Assert.Equal("Please find it below.", alice.State.Open!.Message!.Text);
        Assert.False(alice.State.Messages[0].Unread);
    }

    [Fact]
    public async Task A_sent_mail_lands_in_the_recipients_box_and_one_without_recipient_is_refused()
    {
        await using var rig = await MailRig.StartAsync(Alice, Bob);
        var (alice, bob) = await ExchangeAsync(rig, "Lunch?", "At noon.");

        var refused = await alice.SendAsync(Mail(alice, "", "Nobody", "lost"));
        Assert.Equal(MailSendStatus.Failed, refused.Status);
        Assert.Equal("no_recipients", refused.Error);
        Assert.Equal("no_recipients", alice.State.Notice);

        var sent = await alice.SendAsync(Mail(alice, "Bob <" + Bob + ">", "Re: Lunch?", "Yes."));
        Assert.Equal(MailSendStatus.Sent, sent.Status);
        await bob.RefreshAsync();
        Assert.Equal(["Re: Lunch?"], bob.State.Messages.Select(m => m.Subject));
        await alice.SelectViewAsync(MailView.Sent);
        Assert.Equal(["Re: Lunch?"], alice.State.Messages.Select(m => m.Subject));
    }

    [Fact]
    public async Task A_refresh_while_the_next_page_loads_leaves_paging_open()
    {
        await using var rig = await MailRig.StartAsync(Alice, Bob);
        var (alice, bob) = await ExchangeAsync(rig, "Order 0", "Ready.");
        for (var i = 1; i <= 50; i++)
            Assert.Equal(MailSendStatus.Sent, (await bob.SendAsync(Mail(bob, Alice, "Order " + i, "Ready."))).Status);
        await alice.RefreshAsync();
        Assert.True(alice.State.CanLoadMore);

        var more = alice.LoadMoreAsync();
        await alice.RefreshAsync();
        await more;

        Assert.False(alice.State.LoadingMore);
        Assert.True(alice.State.CanLoadMore);
    }

    [Fact]
    public async Task A_draft_is_saved_and_resumed()
    {
        await using var rig = await MailRig.StartAsync(Alice, Bob);
        var store = rig.StoreFor(Alice, new MemorySecretStore());
        await store.StartAsync(isAccountOwner: true);
        var input = new MailDraftInput { MailboxId = store.State.MailboxId, To = [Bob], Subject = "Plan", Text = "First" };

        var (saved, _, _) = await store.SaveDraftAsync(null, input);
        await store.SelectViewAsync(MailView.Drafts);
        var listed = Assert.Single(store.State.Drafts);
        Assert.Equal(saved!.Id, listed.Id);
        Assert.Equal(1, store.State.DraftCounts.Draft);

        var (resumed, _, _) = await store.SaveDraftAsync(listed.Id, input with { Text = "First\nSecond" });
        await store.RefreshAsync();

        Assert.Equal(listed.Id, resumed!.Id);
        var again = Assert.Single(store.State.Drafts);
        Assert.Equal("First\nSecond", again.Text);
        Assert.Equal([Bob], again.To);
    }

    [Fact]
    public async Task A_message_is_flagged_moved_and_deleted()
    {
        await using var rig = await MailRig.StartAsync(Alice, Bob);
        var (alice, _) = await ExchangeAsync(rig, "Contract", "Signed.");
        var id = alice.State.Messages[0].MessageId;

        Assert.True(await alice.ToggleTagAsync(id, MailListOps.StarTag));
        await alice.RefreshAsync();
        Assert.Equal([MailListOps.StarTag], alice.State.Messages[0].Tags);

        Assert.True(await alice.MoveToFolderAsync(id, "archive"));
        Assert.Empty(alice.State.Messages);
        await alice.SelectViewAsync(MailView.Folder("archive"));
        Assert.Equal(id, Assert.Single(alice.State.Messages).MessageId);

        Assert.True(await alice.TrashAsync(id));
        await alice.RefreshAsync();
        Assert.Empty(alice.State.Messages);
        await alice.SelectViewAsync(MailView.Trash);
        Assert.Equal(id, Assert.Single(alice.State.Messages).MessageId);

        Assert.True(await alice.DeleteForeverAsync(id));
        await alice.RefreshAsync();
        Assert.Empty(alice.State.Messages);
    }

    [Fact]
    public async Task Deleting_outside_the_trash_is_refused_and_rolled_back()
    {
        await using var rig = await MailRig.StartAsync(Alice, Bob);
        var (alice, _) = await ExchangeAsync(rig, "Keep me", "Please.");
        var id = alice.State.Messages[0].MessageId;

        Assert.False(await alice.DeleteForeverAsync(id));

        Assert.Equal("not_in_trash", alice.State.Notice);
        Assert.Equal(id, Assert.Single(alice.State.Messages).MessageId);
    }

    [Fact]
    public async Task The_offline_cache_is_read_back_encrypted_after_a_restart_with_no_network()
    {
        var rig = await MailRig.StartAsync(Alice, Bob);
        await using var _ = rig;
        var secrets = new MemorySecretStore();
        var bob = rig.StoreFor(Bob, new MemorySecretStore());
        await bob.StartAsync(isAccountOwner: true);
        await bob.SendAsync(Mail(bob, Alice, "Secret subject", "Secret body"));
        var online = rig.StoreFor(Alice, secrets);
        await online.StartAsync(isAccountOwner: true);
        var id = online.State.Messages[0].MessageId;
        await online.OpenMessageAsync(id);
        await rig.Auth.StopBackendAsync();

        var restarted = rig.StoreFor(Alice, secrets);
        await restarted.StartAsync(isAccountOwner: true);
        await restarted.OpenMessageAsync(id);

        Assert.True(restarted.State.Offline);
        Assert.Equal(Alice, Assert.Single(restarted.State.Mailboxes).Address);
        Assert.Equal("Secret subject", Assert.Single(restarted.State.Messages).Subject);
        Assert.Equal("Secret body", restarted.State.Open!.Message!.Text);
        Assert.True(restarted.State.Open.FromCache);
        foreach (var file in Directory.EnumerateFiles(Path.Combine(rig.Root, Alice), "*.bin", SearchOption.AllDirectories))
            Assert.DoesNotContain("Secret", Encoding.UTF8.GetString(File.ReadAllBytes(file)));

        var otherKey = rig.StoreFor(Alice, new MemorySecretStore());
        await otherKey.StartAsync(isAccountOwner: true);
        Assert.Empty(otherKey.State.Mailboxes);
        Assert.Empty(otherKey.State.Messages);
    }

    [Fact]
    public async Task A_send_with_no_network_is_kept_as_a_local_draft()
    {
        var rig = await MailRig.StartAsync(Alice, Bob);
        await using var _ = rig;
        var store = rig.StoreFor(Alice, new MemorySecretStore());
        await store.StartAsync(isAccountOwner: true);
        await rig.Auth.StopBackendAsync();

        var outcome = await store.SendAsync(Mail(store, Bob, "Later", "When online."));

        Assert.Equal(MailSendStatus.SavedLocally, outcome.Status);
        var local = Assert.Single(store.State.LocalDrafts);
        Assert.Equal(outcome.LocalDraftId, local.LocalId);
        Assert.Equal("Later", local.Input.Subject);
        Assert.True(store.State.Offline);
    }

    [Fact]
    public void A_reply_quotes_the_original_and_its_html_is_cleaned()
    {
        var original = new MailMessage
        {
            Meta = new MailMessageMeta { From = "Bob <" + Bob + ">", Date = "2025-03-04T10:30:00Z", Subject = "Hi" },
            Html = "<p>Hello <b>Alice</b></p><p>See <a href=\"javascript:steal()\" onclick=\"x()\">this</a></p><script>alert(1)</script>",
        };
        var dates = new MailDateFormat(CultureInfo.InvariantCulture, TimeZoneInfo.Utc);

        var quote = MailQuote.PlainQuote(original, "On {date}, {sender} wrote:", dates);
        var shown = MailBodyDocument.Build(original, new MailInlineImages(), imagesAllowed: false);

        Assert.Equal("On 03/04/2025 10:30, Bob <" + Bob + "> wrote:\n> Hello Alice\n>\n> See this", quote);
        Assert.DoesNotContain("<script", shown);
        Assert.DoesNotContain("onclick", shown);
        Assert.DoesNotContain("javascript:", shown);
        Assert.Contains("<b>Alice</b>", shown);
        Assert.Contains(MailBodyDocument.CspBlocked, shown);

        // A reply chain: the quote inside the quote gets its second mark, the outer text keeps its first.
        var chain = original with { Html = "<p>Thanks</p><blockquote>Is it ready?<blockquote>Order sent</blockquote>Please check</blockquote>" };
        Assert.Equal("On 03/04/2025 10:30, Bob <" + Bob + "> wrote:\n> Thanks\n>\n> > Is it ready?\n> > > Order sent\n> > Please check",
            MailQuote.PlainQuote(chain, "On {date}, {sender} wrote:", dates));
    }
}
