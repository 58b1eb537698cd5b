using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Money;

/// <summary>The staff-matrix record: discount cap + the <c>can*</c> flags.</summary>
public sealed record RolePermissions(
    double MaxDiscountPercent = 0,
    bool CanVoid = false,
    bool CanRefundWithoutReceipt = false,
    bool CanApprove = false,
    bool ReprintNeedsApproval = false,
    bool CanAttachGuest = false);

/// <summary>The sanitized matrix (<c>roles</c> of one tenant): role id → rights.</summary>
public sealed record PosPermissionsConfig(
    IReadOnlyDictionary<string, RolePermissions> Roles)
{
    /// <summary>Empty matrix — every role gets its defaults.</summary>
    public PosPermissionsConfig()
        : this(new Dictionary<string, RolePermissions>())
    { }
}

/// <summary>
/// POS staff permission matrix (<c>pos-permissions.json</c>): for a role — the
/// <c>maxDiscountPercent</c> (% above which a discount needs manager approval) + the
/// <c>can*</c> flags (void, refund without receipt, approve, reprint-needs-approval,
/// attach-guest). Pure static rules over a <see cref="PosPermissionsConfig"/>.
/// </summary>
public static class PosPermissions
{
    /// <summary>Storage path of the matrix for an owner.</summary>
    public static string PathOf(string ownerId)
        => "users/" + ownerId + "/staff/pos-permissions.json";

    /// <summary>Default matrix: owner/manager — a full set + 100% discount;
    /// waiter — guest attach; other roles — nothing.</summary>
    public static readonly IReadOnlyDictionary<string, RolePermissions> Defaults =
        new Dictionary<string, RolePermissions>
        {
            ["owner"] = new(100, CanVoid: true, CanRefundWithoutReceipt: true, CanApprove: true, CanAttachGuest: true),
            ["manager"] = new(100, CanVoid: true, CanRefundWithoutReceipt: true, CanApprove: true, CanAttachGuest: true),
            ["waiter"] = new(0, CanAttachGuest: true),
            ["cook"] = new(),
            ["courier"] = new(),
            ["master"] = new(),
        };

    /// <summary>Roles that the matrix configures (the owner is fixed; any other role
    /// falls to <see cref="DefaultsFor"/>).</summary>
    private static readonly string[] Configurable = ["manager", "waiter", "cook", "courier", "master"];

    /// <summary>
    /// A role missing from Defaults, or an unknown role, gets an all-false record with a 0%
    /// discount cap.
    /// </summary>
    private static RolePermissions DefaultsFor(string role)
        => Defaults.GetValueOrDefault(role) ?? new RolePermissions();

    /// <summary>
    /// Null, NaN and infinity fall back to the role default; finite values are clamped, so 150
    /// becomes 100 and -5 becomes 0.
    /// </summary>
    private static double ClampPercent(double? v, double dflt)
        => v is { } x && double.IsFinite(x) ? Math.Clamp(x, 0, 100) : dflt;

    /// <summary>
    /// Each field absent from the patch keeps the role's default. A patch only overrides the fields
    /// it contains, and never resets the others.
    /// </summary>
    private static RolePermissions MergeRolePermissions(string role, JsonObject? patch)
    {
        // Defaults are per role, so a partial waiter patch still keeps CanAttachGuest unless it
        // sets that flag.
        var d = DefaultsFor(role);
        // A null patch returns the shared defaults instance unchanged.
        return patch is null ? d : new RolePermissions(
            ClampPercent(MoneyApi.Num(patch["maxDiscountPercent"]), d.MaxDiscountPercent),
            Flag("canVoid", d.CanVoid),
            Flag("canRefundWithoutReceipt", d.CanRefundWithoutReceipt),
            Flag("canApprove", d.CanApprove),
            Flag("reprintNeedsApproval", d.ReprintNeedsApproval),
            Flag("canAttachGuest", d.CanAttachGuest));

        // A key that is missing or not a boolean falls back to the default through the ??
        // operator.
        bool Flag(string key, bool dflt) => MoneyApi.Bool(patch, key) ?? dflt;
    }

    /// <summary>The raw <c>pos-permissions.json</c> tree → the sanitized matrix: unknown
    /// roles are dropped, an absent role is empty (→ defaults), the percentage is clamped to 0..100.</summary>
    public static PosPermissionsConfig Sanitize(JsonObject? raw)
    {
        // A missing or non-object "roles" yields the empty matrix, so every role resolves to its
        // defaults.
        if (raw?["roles"] is not JsonObject roles)
            return new PosPermissionsConfig();
        // Only roles in Configurable are read, so an "owner" entry in the file is always ignored.
        var result = new Dictionary<string, RolePermissions>();
        // Entries that are not JSON objects are skipped, leaving those roles on their defaults.
        foreach (var role in Configurable)
            if (roles[role] is JsonObject p)
                result[role] = MergeRolePermissions(role, p);
        // The result holds only the roles present in the file; lookups for the rest fall through
        // to DefaultsFor in Of.
        return new PosPermissionsConfig(result);
    }

    /// <summary>Raw text (or nothing) → the sanitized matrix; invalid JSON → the empty matrix.</summary>
    public static PosPermissionsConfig Parse(string? text)
    {
        // Empty or whitespace text is treated as "no file", not as an error.
        if (string.IsNullOrWhiteSpace(text)) return new PosPermissionsConfig();
        // Only JsonException is caught. Valid JSON that is not an object (for example an array)
        // becomes null in Sanitize and also yields the empty matrix.
        try
        {
            return Sanitize(JsonNode.Parse(text) as JsonObject);
        }
        catch (JsonException)
        {
            return new PosPermissionsConfig();
        }
    }

    /// <summary>The rights for the active operator's role: owner — always a full set;
    /// others — the matrix entry; none — the role's defaults.</summary>
    public static RolePermissions Of(string? role, PosPermissionsConfig? config)
    {
        // The role is trimmed and lower-cased, so " Manager " matches "manager"; a null role
        // becomes "" and gets an all-false record.
        var r = (role ?? "").Trim().ToLowerInvariant();
        // The owner always gets the fixed full set, whatever the config says.
        if (r == "owner") return Defaults["owner"];
        // A null config and a role absent from the config both resolve to that role's defaults.
        return (config is null ? null : config.Roles.GetValueOrDefault(r)) ?? DefaultsFor(r);
    }

    /// <summary>A discount percent above the role's cap needs approval.</summary>
    public static bool DiscountNeedsApproval(RolePermissions perm, double percent)
        => percent > perm.MaxDiscountPercent + 1e-9;
}
