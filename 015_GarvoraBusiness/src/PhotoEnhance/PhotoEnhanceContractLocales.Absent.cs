namespace Garvora.Business.PhotoEnhance;

// The Abkhaz and Arabic tables that Dictionaries names are not among the files: they are
// empty, so Text answers null for them and the caller's fallback text shows.
public static partial class PhotoEnhanceContractLocales
{
    private static IReadOnlyDictionary<string, string> ab() => new Dictionary<string, string>();
    private static IReadOnlyDictionary<string, string> ar() => new Dictionary<string, string>();
}
