using Garvora.Core.Platform;
using Garvora.Mail.Api;

namespace Garvora.Tests.Mail;

/// <summary>What the start does with mail around a session: the store's cache goes when the session ends, and the
/// notification settings (the inbox's settings view) are read and changed through the store.</summary>
public sealed class MailSessionTests
{
    private const string Alice = "alice@garvora.test";

    [Fact]
    public async Task A_session_end_leaves_nothing_of_the_mail_in_the_cache_for_the_next_account()
    {
        var rig = await MailRig.StartAsync(Alice);
        await using var _ = rig;
        var secrets = new MemorySecretStore();
        var store = rig.StoreFor(Alice, secrets);
        await store.StartAsync(isAccountOwner: true);
        Assert.NotEmpty(store.State.Mailboxes);

        store.SignOut();
        await rig.Auth.StopBackendAsync();
        var next = rig.StoreFor(Alice, secrets);
        await next.StartAsync(isAccountOwner: true);

        Assert.Empty(store.State.Mailboxes);
        Assert.Empty(next.State.Mailboxes);
        Assert.True(next.State.Offline);
    }

    [Fact]
    public async Task Notification_settings_are_changed_a_mailbox_at_a_time_and_a_refused_change_rolls_back()
    {
        var rig = await MailRig.StartAsync(Alice);
        await using var _ = rig;
        var store = rig.StoreFor(Alice, new MemorySecretStore());
        await store.StartAsync(isAccountOwner: true);
        var box = store.State.MailboxId;
        await store.LoadNotifyAsync();
        Assert.Equal(MailNotifyModes.Inbox, store.State.Notify!.ModeFor(box));

        Assert.True(await store.SetNotifyModeAsync(box, MailNotifyModes.All));
        Assert.True(await store.SetNotifyPreviewAsync("mailbox"));
        Assert.False(await store.SetNotifyModeAsync(box, "loud"));

        var again = rig.StoreFor(Alice, new MemorySecretStore());
        await again.LoadNotifyAsync();
        Assert.Equal((MailNotifyModes.All, "mailbox"), (again.State.Notify!.ModeFor(box), again.State.Notify.Prefs.Preview));
        Assert.Equal(MailNotifyModes.All, store.State.Notify!.ModeFor(box));
    }
}
