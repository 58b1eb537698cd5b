/*
 * Holds string constants shared across the assistant: element ids for its button, sheet, input,
 * cards and their controls, and keys naming optional assistant features. Because each value is
 * const, it is compiled into any code that uses it, so code in other assemblies keeps the old
 * value until it is rebuilt.
 */
namespace Garvora.Voice;

public static class AssistantUiIds
{
    public const string Fab = "assistant-fab";
    public const string Sheet = "assistant-sheet";
    public const string Close = "assistant-close";
    public const string Mic = "assistant-mic";
    public const string Input = "assistant-input";
    public const string Send = "assistant-send";
    public const string TtsToggle = "assistant-tts-toggle";
    public const string Answer = "assistant-answer";
    public const string ConfirmCard = "assistant-confirm-card";
    public const string ConfirmOk = "assistant-confirm-ok";
    public const string ConfirmCancel = "assistant-confirm-cancel";
    public const string PlanCard = "assistant-plan-card";
    /// <summary>
    /// Values ending in a hyphen are prefixes. An item-specific suffix is added to each one to form
    /// an element's id, so they are not used alone.
    /// </summary>
    public const string PlanRowPrefix = "assistant-plan-row-";
    public const string PlanRejectedPrefix = "assistant-plan-rejected-";
    public const string PlanConfirm = "assistant-plan-confirm";
    public const string PlanCancel = "assistant-plan-cancel";
    public const string ConsultCard = "assistant-consult-card";
    public const string ConsultVerdict = "assistant-consult-verdict";
    public const string ConsultOffer = "assistant-consult-offer";
    /// <summary>
    /// Follows the same prefix pattern, giving one id per link in an answer.
    /// </summary>
    public const string AnswerLinkPrefix = "assistant-answer-link-";
    public const string UnsupportedCard = "assistant-unsupported-card";
    public const string UnsupportedOpenWeb = "assistant-unsupported-open-web";
}

/// <summary>
/// Feature keys use snake_case, unlike the kebab-case, assistant-prefixed UI ids above. Comparisons
/// see the string values, not the field names.
/// </summary>
public static class AssistantFeatures
{
    public const string WindowContext = "window_context";
    public const string DialogFocus = "dialog_focus";
    public const string AnswerLinks = "answer_links";
    public const string PreviewCard = "preview_card";
    public const string ConfirmCodeButton = "confirm_code_button";
    public const string MultiChangeCard = "multi_change_card";
    public const string ConsultCard = "consult_card";
    public const string UnsupportedCard = "unsupported_card";
    public const string InputForms = "input_forms";
    public const string PosConfigV2 = "pos_config_v2";
    public const string OpenPageTabs = "open_page_tabs";
    public const string OpenEntity = "open_entity";
    public const string SpeechTts = "speech_tts";
    public const string AudioInput = "audio_input";
}
