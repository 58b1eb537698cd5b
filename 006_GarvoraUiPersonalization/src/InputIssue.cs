namespace Garvora.UiPersonalization;

/// <summary>Safe input problem.</summary>
/// <param name="Code">Stable issue code.</param>
/// <param name="Field">Field name, when the issue is field-specific.</param>
public sealed record InputIssue(string Code, string? Field = null);
