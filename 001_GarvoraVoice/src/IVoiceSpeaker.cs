/*
 * Text-to-speech contract: speak text in a locale, stop, mute, shut down.
 */
namespace Garvora.Voice;

public interface IVoiceSpeaker
{
    bool IsEnabled { get; }             // the "mute" lever
    void SetEnabled(bool enabled);
    Task SpeakAsync(string text, string locale, float volume = 1f);
    void Stop();
    void Shutdown();
}
