namespace Garvora.Business.Customers;

/// <summary>
/// One row of the customer list. Optional fields default to zero or null.
/// </summary>
public sealed record CustomerEntry(
    string CustomerId,
    string Phone,
    string? DisplayName = null, int CompletedCount = 0, int TotalCount = 0, int CancelledCount = 0, double LifetimeSpent = 0, string? LastOrderAt = null);

/// <summary>
/// The customer list's presentation rules, platform-neutral: input strings in only. The
/// grouping that decides what counts as one customer is server-side; this side filters, names,
/// and flags.
/// </summary>
public static class CustomersLogic
{
    /// <summary>
    /// Removes a leading "phone:" alias-key prefix; a key without it is returned unchanged.
    /// </summary>
    public static string StripPhonePrefix(string aliasKey)
    {
        const string Prefix = "phone:";
        // Ordinal match means "Phone:" is not stripped.
        return aliasKey.StartsWith(Prefix, StringComparison.Ordinal)
            ? aliasKey[Prefix.Length..]
            : aliasKey;
    }

    /// <summary>A customer never placed a stamped order — the row says so in place of a visit count
    /// rather than showing a misleading zero.</summary>
    public static bool IsManuallyAdded(CustomerEntry e) =>
        e.TotalCount == 0 && e.CompletedCount == 0 && e.CancelledCount == 0;

    /// <summary>
    /// Filter and keep the entries' own order: a blank query is the identity, otherwise a
    /// case-insensitive match on the display name, or a match on the phone. The phone also matches
    /// on its digits alone, so a user typing without punctuation — "7700 900" against the stored
    /// "+447700900123" — still finds the row; the typed form is never normalised or stored, only
    /// read, digit by digit, here.
    /// </summary>
    public static IReadOnlyList<CustomerEntry> Search(IReadOnlyList<CustomerEntry> entries, string query)
    {
        var q = query.Trim();
        // The original list instance is returned, not a copy.
        if (q.Length == 0) return entries;
        var lower = q.ToLowerInvariant();
        var digits = DigitsOf(q);
        return entries.Where(e =>
            (e.DisplayName?.ToLowerInvariant().Contains(lower, StringComparison.Ordinal) ?? false)
            || e.Phone.Contains(lower, StringComparison.Ordinal)
            // A query with no digits at all ("smith") has nothing the phone could match, so this
            // arm stays off rather than matching every phone on the empty-needle-matches-everything
            // rule String.Contains would otherwise apply.
            || (digits.Length > 0 && DigitsOf(e.Phone).Contains(digits, StringComparison.Ordinal))).ToList();
    }

    /// <summary>
    /// char.IsDigit accepts any Unicode decimal digit, not only ASCII 0 to 9.
    /// </summary>
    private static string DigitsOf(string s) => new([.. s.Where(char.IsDigit)]);
}
