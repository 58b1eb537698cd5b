namespace Garvora.Voice;

/// <summary>
/// Things that can go wrong calling the voice-assistant. It keeps the code and lets the
/// call screen fill in the text ("Not signed in", "Couldn't reach the command service"),
/// instead of hard-coding English into strings Russian users might see.
/// </summary>
public sealed class VoiceException : Exception
{
    public string Code { get; }

    /// <summary>There is no signed-in user, so there is no token to call with.</summary>
    public const string NotSignedIn = "not_signed_in";

    /// <summary>The service returned something we couldn't read.</summary>
    public const string BadResponse = "bad_response";

    /// <summary>
    /// The exception message is the bare code, so logs show the code and the call screen maps it to
    /// text.
    /// </summary>
    public VoiceException(string code, Exception? inner = null) : base(code, inner) => Code = code;

    /// <summary>
    /// Each status gets its own code, for example 503 gives "backend_503".
    /// </summary>
    public static string Backend(int status) => $"backend_{status}";
}
