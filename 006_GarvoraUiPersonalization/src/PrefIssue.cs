/*
 * Record pairing a preference issue code with its path.
 */
namespace Garvora.UiPersonalization;

public sealed record PrefIssue(string Code, string Path);
