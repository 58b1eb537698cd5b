namespace Garvora.Sync;

/// <summary>
/// What a verified peer is allowed to do.
/// </summary>
public abstract record LanAdmission
{
    /// <summary>
    /// The shared singletons let callers compare levels by reference or pattern; ServiceLevel and
    /// Rejected carry a code, so they are built per use.
    /// </summary>
    public static readonly LanAdmission Full     = new FullLevel();
    public static readonly LanAdmission Kitchen  = new KitchenLevel();
    public static readonly LanAdmission Bridge   = new BridgeLevel();

    public sealed record FullLevel : LanAdmission;

    /// <summary>
    /// A cashier: its own entries, and the authority of the ticket named
    /// in <see cref="LanChain"/>.
    /// </summary>
    public sealed record ServiceLevel(string Code) : LanAdmission;

    public sealed record KitchenLevel : LanAdmission;
    public sealed record BridgeLevel  : LanAdmission;

    public sealed record Rejected(string Code) : LanAdmission;
    /// <summary>
    /// The private constructor keeps the set of levels closed to the nested records declared here.
    /// </summary>
    private LanAdmission() { }
    public static LanAdmission Service(string code) => new ServiceLevel(code);
}
