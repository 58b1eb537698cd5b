using Garvora.UiPersonalization;

namespace Garvora.Voice;

/// <summary>What the voice-command UI shows: the step, the recognised
/// words as they come, the command that came back, and the last error text.</summary>
public sealed record VoiceUiState
{
    /// <summary>
    /// A fresh state starts idle, with no command, message or pending form.
    /// </summary>
    public VoicePhase Phase { get; init; } = VoicePhase.Idle;
    /// <summary>The recognised words while they're still coming.</summary>
    public string Partial { get; init; } = "";
    /// <summary>What the service decided to do - the call screen acts on it once.</summary>
    public VoiceCommand? Command { get; init; }
    /// <summary>What to show in the call - what it did, or what went wrong. Can be <c>null</c> while a voice command is held for a form to act on.</summary>
    public string? Message { get; init; }
    /// <summary>
    /// Marks Message as something that went wrong rather than a result, so the screen can show the
    /// two differently.
    /// </summary>
    public bool IsError { get; init; }

    /// <summary>How loud the mic is right now, 0..1, while it's listening - drives the call screen's wave.</summary>
    public float Rms { get; init; }

    /// <summary>Speak an answer back out loud: the user's choice, handed to <c>VoiceSession</c> from Settings.</summary>
    public bool SpeakerEnabled { get; init; } = true;

    /// <summary>Whether to show the dialog asking for the microphone, which the OS no longer shows on its own.</summary>
    public bool NeedMicPermission { get; init; }

    /// <summary>What the model asked the page to ask of the user, now on the screen. <c>null</c> means nothing is pending.
    /// <see cref="VoiceCommand.WaitInput"/> is held until this is set: the form has to exist before the reply can come.</summary>
    public InputForm? InputForm { get; init; }
}

/// <summary>What <c>submit</c> hands the page when the form has been filled in or was cancelled. The page
/// sends it back to the service as the answer the model is waiting for - the same reply exists whether the
/// form came from here or from the website's own call screen, so it is one thing, not two handlers.
/// <see cref="Again"/> is the same form, to ask once more.</summary>
public sealed record InputSubmitResult(InputSubmitKind Kind, InputForm? Again = null);

/// <summary>The short sentences the call screen shows. Overridable so a localized set can swap them.</summary>
public sealed record VoiceTexts
{
    /// <summary>
    /// Shown after a command has been carried out.
    /// </summary>
    public string Done { get; init; } = "Done";
    public string NotSupportedHere { get; init; } = "That isn't available in this app";
    public string ErrorGeneric { get; init; } = "I didn't catch that. Try again.";
    public string ErrorNetwork { get; init; } = "Connection problem. Try again.";
    public string ErrorNoSpeech { get; init; } = "I didn't hear anything.";
    /// <summary>
    /// Shown alongside the microphone permission dialog that NeedMicPermission asks for.
    /// </summary>
    public string NeedMicPermission { get; init; } = "Microphone access is needed";

    /// <summary>
    /// This is the default English set. A localized set can be built from it with a
    /// with-expression, replacing only the texts it translates and keeping the rest.
    /// </summary>
    public static readonly VoiceTexts En = new();
}
