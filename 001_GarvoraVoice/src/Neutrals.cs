/*
 * Do-nothing implementations of the voice audio-focus, microphone-permission, feedback and speaker
 * interfaces; the first three expose a shared Instance.
 */
namespace Garvora.Voice;

using System.Threading.Tasks;

public sealed class NoOpVoiceAudioFocus : IVoiceAudioFocus
{
    public static readonly NoOpVoiceAudioFocus Instance = new();
    public void Request() { }
    public void Abandon() { }
}

public sealed class AlwaysAuthorizedMic : IVoiceMicAuthorizer
{
    public static readonly AlwaysAuthorizedMic Instance = new();
    /// <summary>
    /// Always reports permission as granted and completes synchronously.
    /// </summary>
    public Task<bool> HasMicPermissionAsync() => Task.FromResult(true);
}

public sealed class NoOpVoiceFeedback : IVoiceFeedback
{
    public static readonly NoOpVoiceFeedback Instance = new();
    public void Listening() { }
    public void Done() { }
    public void Error() { }
}

public sealed class NoOpVoiceSpeaker : IVoiceSpeaker
{
    /// <summary>
    /// Only tracks the enabled flag; SpeakAsync completes at once without reading it.
    /// </summary>
    public bool IsEnabled { get; private set; } = true;
    public void SetEnabled(bool enabled) => IsEnabled = enabled;
    public Task SpeakAsync(string text, string locale, float volume = 1f) => Task.CompletedTask;
    public void Stop() { }
    public void Shutdown() { }
}
