namespace Garvora.UiPersonalization;

using System.Collections.Generic;

/// <summary>The generic UI presets the <c>ui-preference/v1</c> contract carries.
/// Standard named presets: <c>simple</c> / <c>standard</c> / <c>detailed</c>, plus the
/// derived <c>custom</c> (overrides away from the declared preset).</summary>
public static class ViewPresets
{
    public const string Simple = "simple";
    public const string Standard = "standard";
    public const string Detailed = "detailed";
    public const string Custom = "custom";

    /// <summary>
    /// Custom is left out because it is derived from overrides, and the resolver gives it
    /// Standard's baseline.
    /// </summary>
    public static readonly IReadOnlyList<string> Named = [Simple, Standard, Detailed];
}
