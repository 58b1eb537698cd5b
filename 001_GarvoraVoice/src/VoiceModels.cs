namespace Garvora.Voice;

/// <summary>Состояние панели голосового ассистента.</summary>
public sealed record VoiceUiState
{
    /// <summary>
    /// Starts at Idle; the other members describe the phase the panel is in.
    /// </summary>
    public VoicePhase Phase { get; init; } = VoicePhase.Idle;
    /// <summary>Фраза, которую система прямо сейчас слышит (промежуточный результат).</summary>
    public string Partial { get; init; } = "";
    /// <summary>Ответ ассистента ("да, сделал", пояснение к действию).</summary>
    public VoiceCommand? Command { get; init; }
    /// <summary>Сообщение об ошибке.</summary>
    public string? Message { get; init; }
    /// <summary>
    /// True when Message is an error rather than a notice, so the panel can style it differently.
    /// </summary>
    public bool IsError { get; init; }
    /// <summary>Уровень громкости записи — для индикатора.</summary>
    public float Rms { get; init; }
    /// <summary>
    /// Defaults to on, so spoken replies play unless the user turns the speaker off.
    /// </summary>
    public bool SpeakerEnabled { get; init; } = true;
    /// <summary>Микрофон пока не разрешен — показываем кнопку запроса разрешения.</summary>
    public bool NeedMicPermission { get; init; }
}

/// <summary>Подписи панели.</summary>
public sealed record VoiceTexts
{
    /// <summary>
    /// Shared English instance built from the defaults below; localized sets override single texts
    /// with "with".
    /// </summary>
    public static readonly VoiceTexts En = new();

    /// <summary>
    /// Shown after a command runs successfully.
    /// </summary>
    public string Done { get; init; } = "Done";
    public string NotSupportedHere { get; init; } = "That isn't available in this app";
    public string ErrorGeneric { get; init; } = "I didn't catch that. Try again.";
    public string ErrorNetwork { get; init; } = "Connection problem. Try again.";
    public string ErrorNoSpeech { get; init; } = "I didn't hear anything.";
    public string NeedMicPermission { get; init; } = "Microphone access is needed";
}
