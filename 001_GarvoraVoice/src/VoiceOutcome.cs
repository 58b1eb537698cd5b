namespace Garvora.Voice;


public abstract record VoiceOutcome
{
    /// <summary>
    /// The private constructor keeps the nested records as the only outcomes.
    /// </summary>
    private VoiceOutcome() { }

    public sealed record Ok(string Message) : VoiceOutcome;

    public sealed record Navigated(string? Message = null) : VoiceOutcome;

    public sealed record Failed(string Message) : VoiceOutcome;

    public sealed record NotSupported : VoiceOutcome;

    /// <summary>
    /// A shared instance. Record equality still treats new instances as equal.
    /// </summary>
    public static readonly NotSupported NotSupportedHere = new();
}
