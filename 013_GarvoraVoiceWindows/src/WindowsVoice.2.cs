/*
 * Assembles the Windows voice assistant: it creates sessions authenticated through the app's
 * SessionManager and supplies the localized texts the session uses.
 */
using Garvora.Auth.Api;
using Garvora.Auth.Session;
using Garvora.Core.Support;
using Garvora.Voice;
using Garvora.Voice.Windows.Audio;
using Garvora.Voice.Windows.Speech;
using Garvora.Voice.Windows.Strings;
using Garvora.Voice.Windows.Tts;
using System.Net.Http;
using Garvora.Voice.Windows.Ui;

namespace Garvora.Voice.Windows;

/// <summary>Composition points for the Windows voice assistant.</summary>
public static partial class WindowsVoice
{
    /// <summary>Builds a session authenticated through the app's session manager.</summary>
    public static VoiceSession Create(
        IVoiceContextProvider context,
        IVoiceActionHandler handler,
        SessionManager sessions,
        HttpClient http,
        ICoreLog? log = null,
        bool speakerEnabled = true)
        => Create(context, handler, new SessionVoiceAuth(sessions), http, log, speakerEnabled);

    /// <summary>
    /// Each call builds a new VoiceTexts instance from the localized VoiceStrings values, one
    /// property per outcome or error message.
    /// </summary>
    public static VoiceTexts Texts() => new()
    {
        Done = VoiceStrings.Done,
        NotSupportedHere = VoiceStrings.NotSupportedHere,
        ErrorGeneric = VoiceStrings.ErrorGeneric,
        ErrorNetwork = VoiceStrings.ErrorNetwork,
        ErrorNoSpeech = VoiceStrings.ErrorNoSpeech,
        NeedMicPermission = VoiceStrings.NeedMicPermission
    };
}
