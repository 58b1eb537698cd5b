/*
 * Converts copy domains to lower-snake wire names and back, with one name per domain.
 */
namespace Garvora.Sync;

/// <summary>
/// Wire names of the copy domains, in lower-snake form.
/// </summary>
public static class CopyDomainWire
{
    /// <summary>
    /// Any value outside the seven listed domains, such as a cast integer, throws.
    /// </summary>
    public static string Wire(this CopyDomain d) => d switch
    {
        CopyDomain.Catalog => "catalog",
        CopyDomain.Tables => "tables",
        CopyDomain.Orders => "orders",
        CopyDomain.Staff => "staff",
        CopyDomain.Profile => "profile",
        CopyDomain.CashShift => "cash_shift",
        CopyDomain.Stock => "stock",
        _ => throw new ArgumentOutOfRangeException(nameof(d)),
    };
    /// <summary>
    /// The match is exact and case-sensitive; casting to nullable makes an unmatched string return
    /// null instead of the enum's default member.
    /// </summary>
    public static CopyDomain? FromWire(string s) =>
        Enum.GetValues<CopyDomain>().Cast<CopyDomain?>().FirstOrDefault(d => d!.Value.Wire() == s);
}
