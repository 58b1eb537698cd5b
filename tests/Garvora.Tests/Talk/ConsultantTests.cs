/*
 * Runs the voice consultant end to end on the auth rig. A text question goes to the knowledge-base
 * repository, the answer is recorded as a turn, and it is spoken through the server MP3 engine
 * into a stub audio loop. Start wires the session and returns a task that completes once a
 * question's work is over. A signed-out user must fail before any audio is played.
 */
using Garvora.AudioDevice.Stub;
using Garvora.Auth;
using Garvora.Talk.Api;
using Garvora.Talk.Session;
using Garvora.Talk.Speech;
using Garvora.Tests.Auth;
using Garvora.Voice;

namespace Garvora.Tests.Talk;

[Collection(AuthCollection.Name)]
public sealed class ConsultantTests
{
    /// <summary>The consultant over a session (signed in or not) on moto's Cognito, as the app joins it.</summary>
    private static (ConsultantSession Session, AudioLoopStub Loop, Task Idle) Start(AuthRig rig, AuthServices user)
    {
        var loop = new AudioLoopStub();
        var serverClip = new ServerClipSpeechEngine(loop);
        var serverMp3 = new ServerMp3TtsEngine();
        // No platform recognizer or system voice here: both routes fall to the server engines.
        var router = new DefaultEngineRouter(serverClip, serverClip, serverMp3, serverMp3);
        var session = new ConsultantSession(router, new KbAskRepository(new SessionVoiceAuth(user.Sessions), rig.Http()), loop, serverMp3, null, null);
        var idle = new TaskCompletionSource();
        // Set on the first Thinking state, so an Idle state seen before the question starts does
        // not end the wait. After that, Idle or Failed completes it, and the wait gives up after
        // 20 seconds.
        var busy = false;
        session.StateChanged += s =>
        {
            if (s is TalkState.ThinkingState) busy = true;
            else if (busy && s is TalkState.IdleState or TalkState.Failed) idle.TrySetResult();
        };
        return (session, loop, idle.Task.WaitAsync(TimeSpan.FromSeconds(20)));
    }

    [Fact]
    public async Task QuestionIsAnsweredFromTheKnowledgeBaseAndReadOutByTheServerVoice()
    {
        await using var rig = await AuthRig.StartAsync();
        var (session, loop, idle) = Start(rig, await rig.OwnerAsync());
        session.AskText("How do I close a shift?");
        await idle;

        var turn = Assert.Single(session.Turns);
        Assert.True(turn.Found);
        Assert.Equal("shifts.md", Assert.Single(turn.Sources).FileName);
        Assert.Contains("Close shift", turn.Full);
        var (audio, tag) = Assert.Single(loop.Played);
        Assert.Equal(("audio/mpeg", "consultant"), (audio.Mime, tag));
        // The first two bytes 0xFF 0xFB form an MPEG audio frame header, so the played clip is MP3
        // data.
        Assert.Equal(new byte[] { 0xFF, 0xFB }, audio.Bytes[..2]);
        // The follow-up window heard only silence and closed quietly.
        Assert.Same(TalkState.Idle, session.State);
        Assert.NotNull(session.ChatId);
    }

    [Fact]
    public async Task SignedOutQuestionFailsWithoutCallingTheServer()
    {
        await using var rig = await AuthRig.StartAsync();
        var (session, loop, idle) = Start(rig, rig.Create());
        session.AskText("How do I close a shift?");
        await idle;
        Assert.Equal(new TalkState.Failed("signed_out"), session.State);
        Assert.Empty(loop.Played);
    }
}
