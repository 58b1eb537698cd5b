/*
 * Checks that MediaButtonArbiter gives the media buttons to one holder at a time by priority. Each
 * grant and revoke is logged through a Window holder into a shared list, so the order of callbacks
 * can be asserted.
 */
using Garvora.Voice;

namespace Garvora.Tests.Voice;

public sealed class MediaButtonArbiterTests
{
    private sealed class Window(List<string> log, string name) : MediaButtonArbiter.IHolder
    {
        public void OnGranted() => log.Add("+" + name);
        public void OnRevoked() => log.Add("-" + name);
    }

    [Fact]
    public void HigherPriorityWindowTakesTheButtonsAndHandsThemBackOnRelease()
    {
        var log = new List<string>();
        var arbiter = new MediaButtonArbiter();
        var admin = new Window(log, "admin");
        var meeting = new Window(log, "meeting");
        var kds = new Window(log, "kds");

        arbiter.Acquire(admin, MediaButtonArbiter.PriorityConversation);
        arbiter.Acquire(meeting, MediaButtonArbiter.PriorityMeeting);
        arbiter.Acquire(kds, MediaButtonArbiter.PriorityConversation); // lower than the meeting: waits
        Assert.Same(meeting, arbiter.Owner);

        arbiter.Release(meeting);
        // Among equal priorities the latest acquire wins.
        Assert.Same(kds, arbiter.Owner);
        // admin is revoked as the meeting takes over. kds gets no grant until the meeting
        // releases, and a waiting acquire logs nothing.
        Assert.Equal(["+admin", "-admin", "+meeting", "-meeting", "+kds"], log);
    }
}
