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

    /// <summary>The handler could not tell which item or location is meant: the question and the choices it offers.</summary>
    public sealed record Clarify(string Message, List<CandidateItem>? Candidates = null, List<LocationCandidate>? Locations = null) : VoiceOutcome;

    public sealed record NotSupported : VoiceOutcome;

    /// <summary>
    /// A shared instance. Record equality still treats new instances as equal.
    /// </summary>
    public static readonly NotSupported NotSupportedHere = new();
}
