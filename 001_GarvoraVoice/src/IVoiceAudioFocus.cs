namespace Garvora.Voice;

// Audio-session management: entering listening mode requests audio focus,
// abandoning it gives the audio back. Platform contract.
public interface IVoiceAudioFocus
{
    /// <summary>
    /// Expected to be paired with Abandon when listening ends.
    /// </summary>
    void Request();
    void Abandon();
}
