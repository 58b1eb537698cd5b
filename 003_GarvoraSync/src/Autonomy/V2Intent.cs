namespace Garvora.Sync.Autonomy;

/// <summary>
/// A command's canonical `@2` client intent: the natural key it targets, the typed body, the staff
/// action it carries, and how a refusal to sign it is handled — <see cref="Required"/> never falls
/// back to the unsigned `@1` path, <see cref="V1OnRefusal"/> may.
/// </summary>
public sealed record V2Intent
{
    public V2Intent(string targetKind, string targetId, V2Body? body = null, PosStaffIntent? staff = null,
        string? type = null, bool fact = false, bool required = false, bool v1OnRefusal = false)
    {
        TargetKind = targetKind;
        TargetId = targetId;
        Body = body;
        Staff = staff;
        Type = type;
        Fact = fact;
        Required = required;
        V1OnRefusal = v1OnRefusal;
    }

    public string TargetKind { get; init; }
    public string TargetId { get; init; }
    public V2Body? Body { get; init; }
    public PosStaffIntent? Staff { get; init; }
    public string? Type { get; init; }
    public bool Fact { get; init; }
    public bool Required { get; init; }
    public bool V1OnRefusal { get; init; }
}

/// <summary>Which command routes the station signs as `@2`; none while v2 is off.</summary>
public sealed record PosV2Routes(bool Enabled)
{
    public bool Signs(string route) => Enabled && route.Length > 0;
}
