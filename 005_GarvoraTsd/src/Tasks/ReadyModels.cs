using System.Collections.Generic;

namespace Garvora.Tsd.Tasks;

/// <summary>
/// Snapshot lokalnego stanu produktu do inwentaryzacji.
/// </summary>
public sealed record StockLine(string ProductId, string Name, string Unit, double Qty);

/// <summary>Pozycja różnicy między stanem policzonym a oczekiwanym.</summary>
public sealed record DiffLine(
    string SessionId,
    string ProductId,
    string Name,
    string Unit,
    double Counted,
    double Expected)
{
    /// <summary>
    /// Positive when more was counted than expected, negative when stock is short. For example,
    /// Counted 7 and Expected 10 give a Diff of -3. The value is recomputed on every read and is
    /// never stored.
    /// </summary>
    public double Diff => Counted - Expected;
}

/// <summary>
/// Ryzyko przeterminowania. DaysLeft &lt; 0 = po terminie.
/// </summary>
public sealed record ExpiryLine(
    string ProductId,
    string Name,
    string LotCode,
    double? Qty,
    string Unit,
    int DaysLeft);

/// <summary>
/// Otwarta inwentaryzacja z policzonymi ilościami i liczbą niewysłanych pozycji.
/// </summary>
public sealed record OpenStocktake(
    TsdLocalSession Session,
    IReadOnlyDictionary<string, double> Counted,
    int Unsent);
