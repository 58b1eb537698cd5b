
namespace Garvora.Tsd.Lookup;

/// <summary>
/// One scan's answer; every case carries the scanned code, and Unknown carries the code a price
/// server would be asked about.
/// </summary>
public abstract record CheckResult(string Code)
{
    /// <summary>
    /// Offline marks cards whose stock comes from this device's snapshot, not the server.
    /// </summary>
    public sealed record Found(string Code, IReadOnlyList<ProductCard> Cards, bool Offline)
        : CheckResult(Code);

    // Not in what we searched: say "unknown" and name what would settle it.
    public sealed record Unknown(string Code, GlobalHint? Hint, bool SearchGlobal, bool Offline)
        : CheckResult(Code);

    public sealed record NotProduct(string Code) : CheckResult(Code);

    public sealed record Invalid(string Code) : CheckResult(Code);

    public sealed record Failed(string Code, string Reason) : CheckResult(Code);
}
