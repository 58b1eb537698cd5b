namespace Garvora.Voice;

// State audio/haptic cues.
public interface IVoiceFeedback
{
    /// <summary>
    /// One cue per outcome: start of listening, success, failure.
    /// </summary>
    void Listening();
    void Done();
    void Error();
}
