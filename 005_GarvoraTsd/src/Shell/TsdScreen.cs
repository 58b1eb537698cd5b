namespace Garvora.Tsd.Shell;

/// <summary>
/// Ekrany TSD: menu główne, ekran operacji, ekran panelu, ekran sprawdzania
/// skanera.
/// </summary>
public abstract record TsdScreen
{
    /// <summary>
    /// The private constructor limits derivation to the nested records, so the set of screens stays
    /// closed and a switch over these four cases covers every screen; records still compare by
    /// value.
    /// </summary>
    private TsdScreen()
    {
    }

    /// <summary>Domyślny ekran startowy — współdzielona instancja.</summary>
    public static TsdScreen HomeValue { get; } = new Home();

    /// <summary>Domyślny ekran startowy.</summary>
    public sealed record Home : TsdScreen;

    /// <summary>
    /// Ekran operacji — wspólny dla wszystkich operacji magazynowych
    /// (<see cref="TsdOperationKind"/>).
    /// </summary>
    /// <param name="Kind">Rodzaj operacji.</param>
    /// <param name="SessionId">Sesja operacji.</param>
    public sealed record Operation(TsdOperationKind Kind, string SessionId) : TsdScreen;

    /// <summary>Ekran panelu.</summary>
    /// <param name="Id">Id panelu.</param>
    public sealed record Panel(string Id) : TsdScreen;

    /// <summary>Ekran sprawdzania skanera.</summary>
    public sealed record ScannerCheck : TsdScreen;
}
