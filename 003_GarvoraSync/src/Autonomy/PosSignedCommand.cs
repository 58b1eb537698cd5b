namespace Garvora.Sync.Autonomy;

/// <summary>
/// Comando POS preparado y firmado, esperando decisión. El efecto local solo ocurre en
/// <see cref="Committed"/>.
/// </summary>
public sealed class PosSignedCommand
{
    /// <summary>
    /// Holds the local effect until approval; constructing the command never runs it, and a null
    /// effect makes Committed a no-op.
    /// </summary>
    private readonly Action? _effect;

    /// <summary>
    /// Internal so commands are only built inside this assembly; clockStatus defaults to "ok" when
    /// the caller passes none.
    /// </summary>
    internal PosSignedCommand(PosTransport transport, string wire, long createdAtMs,
        IReadOnlyList<string> review, Action? effect, PosOperatorSession signer,
        string clockStatus = "ok")
    {
        ClockStatus = clockStatus;
        Transport = transport;
        Wire = wire;
        CreatedAtMs = createdAtMs;
        Review = review;
        // Stored, not invoked: calling Committed more than once runs the effect each time.
        _effect = effect;
        Signer = signer;
    }

    /// <summary>Estado del reloj en el momento de preparar el comando.</summary>
    public string ClockStatus { get; }

    /// <summary>Transporte autorizado — toca a quién se envía.</summary>
    public PosTransport Transport { get; }

    /// <summary>Comando firmado sellado.</summary>
    public string Wire { get; }

    /// <summary>At usado en el comando (para acuse e historial).</summary>
    public long CreatedAtMs { get; }

    /// <summary>Frases para mostrar al operador.</summary>
    public IReadOnlyList<string> Review { get; }

    /// <summary>Sesión del operador que firmó el comando.</summary>
    public PosOperatorSession Signer { get; }

    /// <summary>Aplica el efecto del comando aprobado, si lo hay.</summary>
    public void Committed() => _effect?.Invoke();
}
