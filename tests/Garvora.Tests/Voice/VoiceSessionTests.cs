/*
 * Drives a voice session against a BusinessRig that is set up and torn down around each test. It
 * covers typed commands, edits that are previewed and applied only with their confirm code, and
 * the button confirm that triggers an editor reload. It also covers direct navigation, input forms
 * refused and then accepted, and replaying a cancelled announcement. VoiceHost builds the session
 * and exposes the admin adapter whose events the tests watch.
 */
using Garvora.Business.Voice;
using Garvora.Tests.Auth;
using Garvora.Tests.Business;
using Garvora.UiPersonalization;
using Garvora.Voice;

namespace Garvora.Tests.Voice;

/// <summary>
/// xUnit runs tests in the same collection one at a time, so these tests never share auth state
/// with the other tests in that collection concurrently.
/// </summary>
[Collection(AuthCollection.Name)]
public sealed class VoiceSessionTests : IAsyncLifetime
{
    /// <summary>
    /// Burger's price of 10 is the before value that the price tests expect.
    /// </summary>
    private const string Menu = """{"menu-items":{"cat-mains":{"type":"group","id":"cat-mains","name":"Mains"},"item-burger":{"type":"item","id":"item-burger","name":"Burger","categoryId":"cat-mains","price":10},"item-soup":{"type":"item","id":"item-soup","name":"Soup","categoryId":"cat-mains","price":6}}}""";
    private readonly BusinessRig _rig = new();
    public Task InitializeAsync() => _rig.InitializeAsync();
    public Task DisposeAsync() => _rig.DisposeAsync();

    [Fact]
    public async Task TypedCommandIsPreviewedThenAppliedOnlyWithItsCode()
    {
        var host = new VoiceHost(_rig);
        // The menu is loaded before the session is made, so a preview can read Burger's current
        // price.
        await host.MenuAsync(Menu);
        var session = host.Session(out _);

        await session.SubmitTextAsync("set the price of Burger to 12");
        Assert.Equal(VoicePhase.Confirming, session.State.Phase);
        var preview = session.State.Command!.Preview!;
        Assert.True(AssistantConfirmCode.CanConfirm(preview.ConfirmCode, preview.ExpiresAt, preview.WritesEnabled));
        Assert.Equal(10, preview.Changes[0].Before!.Value.GetDouble());
        Assert.Equal(12, preview.Changes[0].After!.Value.GetDouble());

        // A wrong code gives an error but leaves the pending preview in place, as the next confirm
        // shows.
        await session.SubmitTextAsync(AssistantConfirmCode.ConfirmCommand("0123456789AB")!);
        Assert.True(session.State.IsError);

        await session.SubmitTextAsync(AssistantConfirmCode.ConfirmCommand(preview.ConfirmCode)!);
        // The admin adapter shows the applied receipt.
        Assert.Equal((false, $"Applied\nOperation code: {preview.ConfirmCode}\nChanges: 1"), (session.State.IsError, session.State.Message));
        // Applying the edit ends the confirmation and returns the session to idle.
        Assert.Equal(VoicePhase.Idle, session.State.Phase);

        // The code is spent, and the next preview starts from the applied price.
        await session.SubmitTextAsync(AssistantConfirmCode.ConfirmCommand(preview.ConfirmCode)!);
        Assert.True(session.State.IsError);
        await session.SubmitTextAsync("set the price of Burger to 14");
        // A Before of 12 shows that the first edit was written, not only previewed.
        Assert.Equal(12, session.State.Command!.Preview!.Changes[0].Before!.Value.GetDouble());
    }

    [Fact]
    public async Task AnEditConfirmedWithTheButtonReloadsTheOpenTabs()
    {
        var host = new VoiceHost(_rig);
        await host.MenuAsync(Menu);
        var session = host.Session(out _);
        await session.SubmitTextAsync("set the price of Burger to 12");
        Assert.Equal(VoicePhase.Confirming, session.State.Phase);
        // The open tabs (the menu tab's reload) are told once the confirmed edit is written and the menu read again.
        var armed = false;
        // Continuations run asynchronously, so setting the result never runs the awaiting test
        // code inline on the thread that raised the event.
        var reloaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The event may fire on another thread. Volatile reads and writes keep the armed flag
        // visible there, and only refreshes raised after arming complete the source.
        host.Admin.EditorsRefreshed += () => { if (Volatile.Read(ref armed)) reloaded.TrySetResult(); };
        Volatile.Write(ref armed, true);

        // ConfirmAsync confirms the pending preview directly, without typing the code.
        await session.ConfirmAsync();
        Assert.False(session.State.IsError, session.State.Message);
        // The reload can come after ConfirmAsync returns. WaitAsync throws after 5 seconds, which
        // fails the test.
        await reloaded.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task NonDestructiveCommandRunsThroughTheHandlerWithoutConfirmation()
    {
        var host = new VoiceHost(_rig);
        VoiceTab? shown = null;
        host.Admin.Navigated += t => shown = t;
        var session = host.Session(out _);
        await session.SubmitTextAsync("open orders");
        Assert.Equal(VoiceTab.Orders, shown);
        // A command that changes nothing needs no preview, so the session goes straight back to
        // idle.
        Assert.Equal(VoicePhase.Idle, session.State.Phase);
        Assert.Equal("Opening orders.", session.State.Message);
    }

    [Fact]
    public async Task InputFormAskedForIsRefusedWithIssuesThenAcceptedWhenFilledRight()
    {
        var session = new VoiceHost(_rig).Session(out var repo);
        session.InputFormsEnabled = true;
        // Turning input forms on is what brings the repository's form count to 1.
        Assert.Equal(1, repo.InputForms);

        await session.SubmitTextAsync("add a new item");
        var form = session.State.InputForm!;
        Assert.Equal(["name", "price"], form.Fields.Select(f => f.Name));

        var draft = InputForms.InitialDraft(form);
        draft["name"] = "Pasta";
        draft["price"] = "0";
        // The local check accepts a price of 0, yet the submission below is refused for it. Local
        // checking does not cover every rule.
        Assert.Empty(InputForms.Check(form, draft));
        var refused = await session.SubmitInputReplyAsync(InputForms.BuildReply(form, draft));
        Assert.Equal(InputSubmitKind.Rejected, refused.Kind);
        Assert.Equal(new InputIssue("invalid_value", "price"), Assert.Single(refused.Again!.Issues));
        // The re-issued form keeps the fields that were already valid.
        Assert.Equal("Pasta", refused.Again.Keep["name"]);

        draft["price"] = "12.50";
        // The reply is built against the re-issued form. A reply built against the first form is
        // ignored, as the last assert shows.
        var accepted = await session.SubmitInputReplyAsync(InputForms.BuildReply(refused.Again, draft));
        Assert.Equal(InputSubmitKind.Accepted, accepted.Kind);
        Assert.Null(session.State.InputForm);
        Assert.Matches(@"^Applied\nOperation code: item-\w+\nChanges: 1$", session.State.Message);

        // A reply to a form no longer shown is not sent.
        Assert.Equal(InputSubmitKind.Ignored, (await session.SubmitInputReplyAsync(InputForms.BuildReply(form, draft))).Kind);
    }

    [Fact]
    public async Task AnAnnouncementCancelledAndReplayedIsSpokenAloneUntilItEnds()
    {
        var speaker = new HeldSpeaker();
        var session = new VoiceHost(_rig).Session(out _, speaker);
        // HeldSpeaker never finishes on its own, so the first announcement stays speaking and the
        // second waits behind it.
        var first = session.AnnounceAsync("Order 12 is ready");
        _ = session.AnnounceAsync("Order 13 is ready");

        // Cancel stops the first speaking and replays it; the first loop then must not go on to the next one.
        _ = session.CancelAsync();
        // WhenAny never throws, so a first loop that hangs still reaches the assert after 2
        // seconds.
        await Task.WhenAny(first, Task.Delay(2000));
        // The second announcement must not have started once the first replay began.
        Assert.Equal(["Order 12 is ready", "Order 12 is ready"], speaker.Spoken);
        // Releases the held speech so the session's pending tasks can end after the test.
        speaker.Stop();
    }

    /// <summary>Speaks until stopped; what is being spoken ends shortly after Stop, as a real voice does.</summary>
    private sealed class HeldSpeaker : IVoiceSpeaker
    {
        /// <summary>
        /// Holds one completion source per SpeakAsync call, and Stop completes them.
        /// </summary>
        private readonly List<TaskCompletionSource> _speaking = [];
        public List<string> Spoken { get; } = [];
        public bool IsEnabled => true;
        public void SetEnabled(bool enabled) { }
        /// <summary>
        /// The returned task stays pending until Stop is called, which keeps the session's speaking
        /// loop waiting.
        /// </summary>
        public Task SpeakAsync(string text, string locale, float volume = 1f)
        {
            Spoken.Add(text);
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _speaking.Add(done);
            return done.Task;
        }
        /// <summary>
        /// Each held task completes 50 ms after Stop. Clearing the list means any later speech is
        /// held again until the next Stop.
        /// </summary>
        public void Stop() { foreach (var s in _speaking) _ = Task.Delay(50).ContinueWith(_ => s.TrySetResult()); _speaking.Clear(); }
        public void Shutdown() => Stop();
    }
}
