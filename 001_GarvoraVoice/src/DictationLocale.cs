/*
 * Picks a supported dictation locale for a requested language by trying, in order, an exact tag
 * match, a same-language entry ending in a preferred region, the language's default tag from
 * VoiceConstants, and then the ordinally first same-language entry. Underscores are read as
 * dashes, and results come back in dash form.
 */
namespace Garvora.Voice;

using System.Linq;

public static class DictationLocale
{
    public static string Pick(string lang, System.Collections.Generic.IEnumerable<string> supported, string region)
    {
        var norm = supported.Select(s => s.Replace('_', '-')).ToList();
        var tag = lang.Replace('_', '-');
        var @base = Language(tag);

        var same = norm.Where(s => Language(s) == @base).ToList();
        // Tags starting with zh-Han skip exact matching, so "zh-Hans" falls through to the region
        // step.
        if (tag.Contains('-') && !tag.ToLowerInvariant().StartsWith("zh-han", System.StringComparison.Ordinal))
        {
            var exact = norm.FirstOrDefault(n => string.Equals(n, tag, System.StringComparison.OrdinalIgnoreCase));
            if (exact is not null)
            {
                return exact;
            }
        }

        // For example, "zh-Hans" with supported zh-CN and zh-TW yields zh-CN; a null region with
        // no Hans tag skips this step.
        var preferredRegion = @base == "zh" && tag.Contains("hans", System.StringComparison.OrdinalIgnoreCase)
            ? "CN"
            : region;
        if (preferredRegion is not null)
        {
            var regional = same.FirstOrDefault(
                s => s.ToUpperInvariant().EndsWith("-" + preferredRegion.ToUpperInvariant(), System.StringComparison.Ordinal));
            if (regional is not null)
            {
                return regional;
            }
        }

        var regionDefault = VoiceConstants.Bcp47(@base);
        var anyDefault = norm.FirstOrDefault(n => string.Equals(n, regionDefault, System.StringComparison.OrdinalIgnoreCase));
        if (anyDefault is not null)
        {
            return anyDefault;
        }

        // Returns null when no supported entry shares the base language.
        return same.OrderBy(s => s, System.StringComparer.Ordinal).FirstOrDefault()!;
    }

    public static string Language(string tag)
    {
        var ix = tag.ToLowerInvariant();
        var dash = ix.IndexOf('-');
        return dash < 0 ? ix : ix[..dash];
    }
}
