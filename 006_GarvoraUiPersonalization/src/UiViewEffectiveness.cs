namespace Garvora.UiPersonalization;

// =================================================================================
// The effective read
// =================================================================================
//
// One type per step of the order that fixed the portal's theme on first paint, made
// structural: reaching the preference you NEED is a parameter read, and reaching the fixed
// one is a field read — so the fallback precedes the knowledge of the id, which no code
// list keeps in order and which C# cannot know about.
//
// Legacy carries neither manifest hash: it comes off the cache, and a hash surviving a
// device loss would claim a doc sequence number this device never saw.

/// <summary>The cache's read, which knows no document. Has no <c>WithEtag</c> because it has
/// no ETag to set.</summary>
public sealed record LegacyView(
    string Preset,
    Dictionary<string, object> Values,
    bool Stored);

/// <summary>The effective read, from the cache or from the document.
/// <see cref="Doc.Ignored"/> is how version repair
/// <b>visibly overrides an orphaned choice and names it</b>.</summary>
public abstract record EffectiveView(
    string Preset,
    Dictionary<string, object> Values,
    bool Stored)
{
    /// <summary>The cache's read, carried as an effective view.</summary>
    public sealed record Legacy(
        string Preset,
        Dictionary<string, object> Values,
        bool Stored) : EffectiveView(Preset, Values, Stored);

    /// <summary>The document's read, which is always stored.</summary>
    public sealed record Doc(
        string Preset,
        bool Customized,
        Dictionary<string, object> Values,
        string BaselineVersion,
        bool Rebaselined,
        IReadOnlyList<string> Ignored) : EffectiveView(Preset, Values, true);
}
