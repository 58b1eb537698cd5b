namespace Garvora.Voice;

// Speech recognition, platform-hosted. The host implements this over
// whatever recognizer it has.
public interface IVoiceSpeechEngine
{
    bool IsRecognitionAvailable();

    /// <summary>
    /// preferCloud lets the host choose a cloud recognizer over an on-device one where both exist.
    /// </summary>
    Task StartAsync(string locale, bool preferCloud, IVoiceSpeechListener listener);
    Task StopAsync();
    Task CancelAsync();
}

/// <summary>
/// A session delivers either OnTranscriptAsync or OnAudioAsync as its result, then OnEndAsync.
/// </summary>
public interface IVoiceSpeechListener
{
    Task OnListeningAsync();
    Task OnRmsAsync(float level);                    // level for the meter
    Task OnPartialAsync(string text);                // live transcript
    Task OnTranscriptAsync(string text);             // final recognizer transcript
    Task OnAudioAsync(string base64, string mimeType); // no recognizer: raw audio
    Task OnErrorAsync(string reason);
    Task OnEndAsync();
}
