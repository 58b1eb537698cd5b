using Garvora.Orders.Hall;

namespace Garvora.Pos.Data;

/// <summary>
/// Menu load plan — the partner-brand marketing surface reads the
/// menu bundle off the brand's own public CDN across a bounded
/// candidate sweep.
///
/// All math and string work is isolated to static pure functions;
/// the repository's I/O (sweep transport, winner memo) lives in
/// <see cref="MenuRepository"/>.
/// </summary>
public static class MenuLoadPlan
{
    /// <summary>
    /// Menu language key for a surface locale.
    /// </summary>
    public static string LangOf(string? locale)
        => HallRepository.LangOf(locale);

    /// <summary>
    /// Candidate URLs for a (prefix, locale) pair, taken from the
    /// hall repository's menu candidate list.
    /// </summary>
    public static IReadOnlyList<string> Candidates(
        string cdnBase, string? domainPrefix, string? locale,
        string? brandLang = null)
        => HallRepository.MenuCandidates(cdnBase, domainPrefix, locale, brandLang);

    /// <summary>
    /// Cache key seed for the memoized winner, scoped
    /// per (domain, lang).
    /// </summary>
    public static string WinnerKey(string? domainPrefix, string? locale)
        => $"pos-menu-winner/{domainPrefix}/{Garvora.Pos.Data.MenuLoadPlan.LangOf(locale)}";

    /// <summary>
    /// Reorder <paramref name="candidates"/> with the
    /// winning URL at the front so a prior success short-circuits
    /// the probe chain. A winner absent from the candidate set
    /// leaves the order untouched.
    /// </summary>
    public static IReadOnlyList<string> Ordered(
        IReadOnlyList<string> candidates, string? winner)
    {
        // Returning the input list unchanged avoids a copy; a winner outside the set is ignored so
        // a stale memo cannot add a URL.
        if (winner is null || !candidates.Contains(winner)) { return candidates; }
        var ordered = new List<string> { winner };
        // Every copy of the winner is removed from the rest, so with candidates A, B, C and winner
        // B the order becomes B, A, C.
        ordered.AddRange(candidates.Where(c => c != winner));
        return ordered;
    }
}
