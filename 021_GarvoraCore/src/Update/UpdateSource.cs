using Garvora.Core.Config;

namespace Garvora.Core.Update;

/// <summary>
/// Source de mise à jour : le Brand retenu et l'origine de ce choix.
/// </summary>
public sealed record UpdateSource(BrandInfo Brand, UpdateBrandFrom From)
{
    /// <summary>CdnBase du Brand.</summary>
    public string CdnBase => Brand.CdnBase;

    /// <summary>From sérialisé tel que attendu par les usages (session/last/manual/geo/default).</summary>
    public string FromTag => Tag(From);

    /// <summary>
    /// Holds exactly the strings Tag can return, so keep both in step when adding a source.
    /// </summary>
    public static readonly string[] Tags = ["session", "last", "manual", "geo", "default"];

    /// <summary>
    /// Any value not matched, including an undefined enum value, becomes "default".
    /// </summary>
    public static string Tag(UpdateBrandFrom from) => from switch
    {
        UpdateBrandFrom.Session => "session",
        UpdateBrandFrom.Last => "last",
        UpdateBrandFrom.Manual => "manual",
        UpdateBrandFrom.Geo => "geo",
        _ => "default",
    };

    public override string ToString() => Brand.Domain + " (" + FromTag + ")";
}
