using System;
using System.Net.Http;
using Garvora.Auth.Session;
using Garvora.Core.Support;
using Garvora.Voice.Windows.Speech;
using Garvora.Voice.Windows.Tts;

namespace Garvora.Voice.Windows;

/// <summary>ONE-CALL integrace voice pro Windows aplikace.</summary>
public static partial class WindowsVoice
{
    /// <summary>Diag-only env override pro debugging na RDP/non-eligible strojích.
    /// Hodnota `1` zapne příznak vracený <see cref="InputFormsFlag"/>.</summary>
    public const string InputFormsEnv = "GARVORA_UI_HARNESS_INPUT";

    /// <summary>Create voice session nad přihlašovací session.</summary>
    public static VoiceSession Create(
        IVoiceContextProvider context,
        IVoiceActionHandler handler,
        SessionManager sessions,
        HttpClient http,
        ICoreLog? log = null,
        bool speakerEnabled = true)
        => Create(context, handler, new SessionVoiceAuth(sessions), http, log, speakerEnabled);

    /// <summary>Create voice session nad libovolnou autentizací: backend, rozpoznávání Windows,
    /// hlas Windows, tóny a oprávnění mikrofonu.</summary>
    public static VoiceSession Create(
        IVoiceContextProvider context,
        IVoiceActionHandler handler,
        IVoiceAuth auth,
        HttpClient http,
        ICoreLog? log = null,
        bool speakerEnabled = true)
    {
        var speaker = new WindowsTts();
        speaker.SetEnabled(speakerEnabled);
        return new VoiceSession(context, handler, new VoiceRepository(auth, http, log), new WindowsSpeechEngine(log), speaker,
            new ToneVoiceFeedback(), mic: new WindowsMicAuthorizer(), texts: Texts, log: log);
    }

    /// <summary>Vrací true, pokud je env proměnná <see cref="InputFormsEnv"/>
    /// nastavena na `1`.</summary>
    public static bool InputFormsFlag()
        => Environment.GetEnvironmentVariable(InputFormsEnv) == "1";

    /// <summary>VoiceTexts factory — localized texty pro UI konzumenty.</summary>
    public static Garvora.Voice.VoiceTexts Texts()
        => new()
        {
            Done = Garvora.Voice.Windows.Strings.VoiceStrings.Done,
            NotSupportedHere = Garvora.Voice.Windows.Strings.VoiceStrings.NotSupportedHere,
            ErrorGeneric = Garvora.Voice.Windows.Strings.VoiceStrings.ErrorGeneric,
            ErrorNetwork = Garvora.Voice.Windows.Strings.VoiceStrings.ErrorNetwork,
            ErrorNoSpeech = Garvora.Voice.Windows.Strings.VoiceStrings.ErrorNoSpeech,
            NeedMicPermission = Garvora.Voice.Windows.Strings.VoiceStrings.NeedMicPermission,
        };
}
