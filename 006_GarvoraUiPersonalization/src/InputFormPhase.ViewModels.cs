namespace Garvora.UiPersonalization;

/// <summary>The phase an input form is in.</summary>
public enum InputFormPhase
{
    Editing,
    Sending,
    AwaitingPreview,
    NetworkFailed,
    Cancelled,
    Expired,
}
