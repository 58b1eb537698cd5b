namespace Garvora.UiPersonalization;

/// <summary>
/// The §8.1 problem codes that cross the native bridge.
/// </summary>
public enum ProblemCode
{
    /// <summary>
    /// These are the only codes that cross the native bridge. A new one needs a member here.
    /// </summary>
    IdentityRequired,
    AppNotServed,
    Offline,
    SchemaUnsupported,
    Denied,
    Conflict,
}

/// <summary>What one native problem-panel action actually does when the human follows it.</summary>
public enum NativeProblemActionKind
{
    OpenNative,

    /// <summary>Hand one URL to the platform through the allow-list.</summary>
    OpenWeb,

    /// <summary>Compose a request to an admin — never sends it.</summary>
    RequestOwner,

    /// <summary>Show text. Nothing to open.</summary>
    Explain,
}

/// <summary>What a problem's own fix control does.</summary>
public enum ProblemFix
{
    /// <summary>
    /// None means the problem offers no fix control of its own.
    /// </summary>
    None,
    SignIn,
    Retry,

    /// <summary>Open the web route.</summary>
    UpdateApp,
}
