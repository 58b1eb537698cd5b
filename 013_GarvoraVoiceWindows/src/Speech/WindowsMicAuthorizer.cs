using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Security.Authorization.AppCapabilityAccess;

namespace Garvora.Voice.Windows.Speech
{
    /// <summary>The Windows implementation of <see cref="IVoiceMicAuthorizer"/>: the OS microphone privacy switch. The
    /// check never prompts and never throws; only a denial by the user or the system reads as no permission.</summary>
    public sealed class WindowsMicAuthorizer : IVoiceMicAuthorizer
    {
        public Task<bool> HasMicPermissionAsync()
        {
            try
            {
                // CheckAccess only reads the current state and never shows a consent prompt.
                var status = AppCapability.Create("microphone").CheckAccess();
                // Any status other than the two denials, such as allowed or user prompt required,
                // counts as permission.
                var denied = status is AppCapabilityAccessStatus.DeniedBySystem or AppCapabilityAccessStatus.DeniedByUser;
                return Task.FromResult(!denied);
            }
            catch (Exception)
            {
                // The capability check is unavailable here: read as cleared, since no prompt can follow to refuse —
                // painting "Off" would tell the user to change a switch that has no effect.
                return Task.FromResult(true);
            }
        }

        /// <summary>The system microphone settings page.</summary>
        public const string PrivacySettingsUri = "ms-settings:privacy-microphone";

        /// <summary>Opens the microphone settings page. Never throws.</summary>
        public static void OpenPrivacySettings()
        {
            // UseShellExecute is required for an ms-settings URI; without it Process.Start treats
            // the URI as a file name and fails.
            try { Process.Start(new ProcessStartInfo(PrivacySettingsUri) { UseShellExecute = true }); }
            catch (Exception) { }
        }
    }
}
