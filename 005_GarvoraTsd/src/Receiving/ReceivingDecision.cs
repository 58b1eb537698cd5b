using System.Collections.Generic;
using Garvora.Scan.Classify;

namespace Garvora.Tsd.Receiving;

/// <summary>
/// Wynik pojedynczego skanu w fazie wyboru towaru — mówi adapterowi UI,
/// co powinien zrobić.
/// </summary>
public abstract record ReceivingDecision
{
    /// <summary>
    /// The private constructor closes the hierarchy, so only the records nested here can derive
    /// from it; nested types may call a private constructor, while code outside this record cannot
    /// add another decision. The set of outcomes stays fixed, so a UI adapter that switches over
    /// these cases handles every decision the scanner can produce. A new outcome has to be added
    /// here as another nested record, and every switch that handles these cases must then take it
    /// into account.
    /// </summary>
    private ReceivingDecision()
    {
    }

    /// <summary>Zwykły towar — dodanie linii z podanego szkicu.</summary>
    public sealed record Add(ReceivingLineDraft Draft) : ReceivingDecision;

    /// <summary>Towar wymaga podania partii; [Prefill] to wstępnie wypełnione wartości.</summary>
    public sealed record AskBatch(ReceivingLineDraft Draft, BatchInput Prefill) : ReceivingDecision;

    /// <summary>Kod nieznany — zapamiętany z ilością [Qty] i informacją
    /// [UsedTyped], czy kod został wpisany ręcznie.</summary>
    public sealed record UnknownCode(string Code, double Qty, bool UsedTyped) : ReceivingDecision;

    /// <summary>Kod pasuje do kilku towarów — UI prosi o wybór jednego z [Products].</summary>
    public sealed record Ambiguous(IReadOnlyList<TsdProduct> Products, ScanClass Scan) : ReceivingDecision;

    /// <summary>Ten sam kod oznaczenia zeskanowany ponownie.</summary>
    public sealed record DuplicateMarking() : ReceivingDecision;

    /// <summary>Skan oznaczenia odrzucony — [Event] niesie klasę powodu.</summary>
    public sealed record MarkingRejected(string Message, TsdScanEventClass Event) : ReceivingDecision;

    /// <summary>Opakowanie do obsłużenia później.</summary>
    public sealed record BoxLater() : ReceivingDecision;

    /// <summary>Opakowanie nierozwinięte na pozycje.</summary>
    public sealed record BoxNotExpanded() : ReceivingDecision;

    /// <summary>Opakowanie [Sscc] odrzucone z komunikatem i klasą zdarzenia.</summary>
    public sealed record BoxRejected(string Sscc, string Message, TsdScanEventClass Event) : ReceivingDecision;

    /// <summary>Opakowanie [Sscc] bez znanego towaru.</summary>
    public sealed record BoxUnknownProduct(string Sscc) : ReceivingDecision;

    /// <summary>Skan wskazuje sesję [SessionId] do otwarcia.</summary>
    public sealed record OpenSession(string SessionId) : ReceivingDecision;

    /// <summary>Tekst nie jest kodem towaru.</summary>
    public sealed record NotProductCode() : ReceivingDecision;

    /// <summary>Dekodowanie skanu się nie powiodło.</summary>
    public sealed record Invalid() : ReceivingDecision;

    /// <summary>Skan dotyczy zamkniętej pozycji.</summary>
    public sealed record Closed() : ReceivingDecision;
}
