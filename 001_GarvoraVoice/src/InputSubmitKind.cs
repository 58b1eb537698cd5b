namespace Garvora.Voice;

/// <summary>How a submitted input form ended (<see cref="VoiceSession.SubmitInputReplyAsync"/>).</summary>
public enum InputSubmitKind
{
    /// <summary>The form was taken; a different form or none came back.</summary>
    Accepted,
    /// <summary>Not the form now shown, or the repository has no forms; nothing was sent.</summary>
    Ignored,
    /// <summary>The service could not be reached; the same values can be sent again.</summary>
    NetworkFailed,
    /// <summary>The fields were refused and the same form came back to fill again.</summary>
    Rejected,
}
