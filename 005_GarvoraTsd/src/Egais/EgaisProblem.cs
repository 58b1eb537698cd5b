namespace Garvora.Tsd.Egais;

/// <summary>
/// A classified failure of a bridge call. <c>Detail</c> is the bridge's message, the refusal code
/// when the bridge sent no message, or the presented fingerprint for a changed certificate.
/// </summary>
public sealed record EgaisProblem(EgaisProblemKind Kind, string Detail)
{
    /// <summary>
    /// A problem of the bridge link itself rather than of one request; it moves the bridge state.
    /// </summary>
    public bool IsBridgeLevel => Kind is EgaisProblemKind.Unreachable or EgaisProblemKind.NotPaired
        or EgaisProblemKind.NoDevice or EgaisProblemKind.OldBridge or EgaisProblemKind.UtmDown
        or EgaisProblemKind.CertChanged or EgaisProblemKind.Unverified;

    /// <summary>The problem a call ended with; null for a success.</summary>
    public static EgaisProblem? Of(EgaisCall call) => call switch
    {
        EgaisCall.Unreachable u => new(EgaisProblemKind.Unreachable, u.Message),
        EgaisCall.NotPaired => new(EgaisProblemKind.NotPaired, ""),
        EgaisCall.NoDevice d => new(d.OldBridge ? EgaisProblemKind.OldBridge : EgaisProblemKind.NoDevice, d.Message),
        EgaisCall.Refused r => new(RefusalKind(r.Code), r.Message.Length > 0 ? r.Message : r.Code),
        EgaisCall.Failed f => new(EgaisProblemKind.Failed, f.Message),
        EgaisCall.Uncertain u => new(EgaisProblemKind.Uncertain, u.Message),
        EgaisCall.CertChanged c => new(EgaisProblemKind.CertChanged, c.Presented),
        _ => null,
    };

    /// <summary>The bridge's refusal codes (the offline-grant decisions among them).</summary>
    private static EgaisProblemKind RefusalKind(string code) => code switch
    {
        "egais_grant_missing" => EgaisProblemKind.GrantMissing,
        TsdErrorCodes.StaleGrant => EgaisProblemKind.GrantStale,
        "no_section" => EgaisProblemKind.NoSection,
        "read_only" => EgaisProblemKind.ReadOnly,
        "wrong_owner" => EgaisProblemKind.WrongOwner,
        "out_of_scope" => EgaisProblemKind.OutOfScope,
        "repair" => EgaisProblemKind.Repair,
        "unlinked" => EgaisProblemKind.Unlinked,
        _ => EgaisProblemKind.Refused,
    };
}

/// <summary>The state of the link to the PC bridge, as the screen shows it.</summary>
public abstract record BridgeState
{
    private BridgeState() { }

    /// <summary>No usable pairing; <c>Why</c> says what broke an earlier one.</summary>
    public sealed record NotPaired(EgaisProblem? Why = null) : BridgeState;

    public sealed record Checking : BridgeState { public static readonly Checking Instance = new(); }

    public sealed record Ready : BridgeState { public static readonly Ready Instance = new(); }

    public sealed record Problem(EgaisProblem Value) : BridgeState;
}
