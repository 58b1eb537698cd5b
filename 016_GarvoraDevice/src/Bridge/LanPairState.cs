namespace Garvora.Device.Bridge;

/// <summary>A pinned certificate that a bridge no longer presents: the print we held and the one it showed.</summary>
public sealed record LanCertChange(string Pinned, string Presented);

/// <summary>
/// Shared record of the last certificate change a pinned channel saw. Validators report here; an
/// open pairing flow watches <see cref="Changed"/> and offers a re-pair. Whoever settles it clears it.
/// </summary>
public sealed class LanCertWatch
{
    /// <summary>The process-wide watch that validators and flows share when none is handed in.</summary>
    public static LanCertWatch Default { get; } = new();

    /// <summary>The latest change, or null when there is none; a new report replaces an earlier one.</summary>
    public StateCell<LanCertChange?> Changed { get; } = new(null);

    public void Report(string pinned, string presented) => Changed.Set(new LanCertChange(pinned, presented));

    public void Clear() => Changed.Set(null);
}

/// <summary>What the pairing sheet shows: a request in flight, a fingerprint to confirm, the last
/// error and a certificate change that concerns the stored pairing.</summary>
public sealed record LanPairState(
    bool Busy = false,
    LanPairPending? Confirm = null,
    LanPairError? Error = null,
    LanCertChange? CertChanged = null);

/// <summary>A probed bridge waiting for the user to compare its fingerprint with the bridge PC.</summary>
public sealed record LanPairPending(string Host, int Port, string Pin, string Fingerprint)
{
    /// <summary>The grouped form read aloud and compared by eye.</summary>
    public string ShortFingerprint => LanTls.ShortFingerprint(Fingerprint);
}

/// <summary>Reasons a LAN pairing fails; the names match the print bridge's, member for member.</summary>
public enum LanPairError
{
    Unreachable,
    /// <summary>Bridge too old for secure pairing.</summary>
    OldBridge,
    NoSecure,
    InvalidPin,
    RateLimited,
    Network,
    FpRejected,
    /// <summary>The bridge presented another certificate while pairing.</summary>
    FpChanged,
    FpEchoAbandoned,
    FpEchoLeft,
}

/// <summary>The results of the pair exchange; the private constructor keeps the set closed.</summary>
public abstract record LanPairOutcome<T>
{
    private LanPairOutcome() { }

    /// <summary>Paired: the caller stores <paramref name="Pair"/> with its pinned fingerprint.</summary>
    public sealed record Success(T Pair) : LanPairOutcome<T>;

    /// <summary>The bridge presented another certificate than the one confirmed.</summary>
    public sealed record FingerprintChanged(string Presented) : LanPairOutcome<T>;

    /// <summary>The bridge echoed another fingerprint; <paramref name="TokenLeft"/> tells whether its token may still be live.</summary>
    public sealed record EchoMismatch(string Echoed, bool TokenLeft) : LanPairOutcome<T>;

    public sealed record InvalidPin() : LanPairOutcome<T>;

    public sealed record RateLimited() : LanPairOutcome<T>;

    public sealed record Failed(string Detail) : LanPairOutcome<T>;
}
