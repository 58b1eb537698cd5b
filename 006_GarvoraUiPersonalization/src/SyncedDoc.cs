namespace Garvora.UiPersonalization;

/// <summary>The last window document this identity synced: its ETag (the next patch's If-Match),
/// revision and declared preset, as the store keeps it under <c>synced</c>.</summary>
public sealed record SyncedDoc(string? ETag, int Rev, string? Preset);
