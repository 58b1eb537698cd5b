namespace Garvora.Voice;

// Microphone-permission readiness for voice.
public interface IVoiceMicAuthorizer
{
    /// <summary>
    /// Checked before listening starts; false means voice input is unavailable.
    /// </summary>
    Task<bool> HasMicPermissionAsync();
}
