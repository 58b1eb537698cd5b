using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Pos.Permissions;

namespace Garvora.Pos.Money;

/// <summary>Role → wat mag deze operator doen? (sanitized config)
/// <para>
/// Birebir de NodePosPermissions-contractlaag. Spiegelt server-besluiten en
/// cashier-chrome-gates; het is GEEN tweede beslislaag.
/// </para>
/// <para>
/// BELANGRIJK — twee bewust verschillende default-sources (NIET normaliseren):
///  1. <see cref="PosPermissionsConfig.Roles"/> is SPIEGEL van wat de server heeft
///     opgeslagen. Alleen opgeslagen rollen zitten in de dictionary; een ontbrekende
///     rol → <see cref="Of"/> valt terug op <see cref="Defaults"/>.
///  2. <see cref="MergeRolePermissions"/> past HardcodedDefaults toe voor een
///     opgeslagen rol op basis van de SLEUTELS in het patch-node: kent de patch een
///     capability-sleutel niet, blijft de hardcoded default. Ontbrekende option-overrides
///     (canOpenAmount/canPriceOverride/canAdjustPayment) blijven null = "gebruik
///     GlobalPosConfig".
/// Een client-discount-pad moet dus NOOIT op HardcodedDefaults geseed worden als de
/// server een rij heeft — dat zou serverwaarheid overschrijven. Patch verrijken, géén
/// tweede seed.
/// </para>
/// <para>
/// De server is de admin-write-autoriteit; dit is uitsluitend client-acceptatie
/// van de opgeslagen staat — schrijven loopt NOOIT via deze sanitizer.
/// </para>
/// </summary>
public static class PosPermissions
{
    /// <summary>Default-rijen (HardcodedDefaults). Owner/manager bevoegd; overig niet.
    /// Gebruikt wanneer een rol niet in de server-config voorkomt.</summary>
    public static readonly IReadOnlyDictionary<string, RolePermissions> Defaults =
        new Dictionary<string, RolePermissions>
        {
            ["owner"] = new RolePermissions(100, true, true, true, false, true),
            ["manager"] = new RolePermissions(100, true, true, true, false, true),
            // Als de server-config een waiter/cook-rij heeft gezet, verrijkt MergeRolePermissions
            // die met hardcoded defaults per opgeslagen sleutel — geen tweede seed hier.
            ["waiter"] = new RolePermissions(0, false, false, false, false, true),
            ["cook"] = new RolePermissions(0, false, false, false, false, false),
            ["courier"] = new RolePermissions(0, false, false, false, false, false),
            ["master"] = new RolePermissions(0, false, false, false, false, false),
        };

    /// <summary>
    /// Configurabele (admin-instelbare) serverrollen. Alleen daar opgeslagen rollen
    /// zitten in de sanitized dictionary; owner hoort er niet bij.
    /// </summary>
    private static readonly string[] Configurable = { "manager", "waiter", "cook", "courier", "master" };

    public static string PathOf(string ownerId) =>
        $"users/{ownerId}/staff/pos-permissions.json";

    /// <summary>Hardcoded default van een rol — vult sleutels die het patch niet
    /// meegeeft; onbekende rol → niets toegestaan.</summary>
    private static RolePermissions DefaultsFor(string role) =>
        Defaults.GetValueOrDefault(role)
        ?? new RolePermissions(0, false, false, false, false, false);

    // Node: Math.min(100, Math.max(0, n)); no finite number → hardcoded default.
    private static double ClampPercent(double? v, double dflt) =>
        v is { } n && double.IsFinite(n) ? Math.Clamp(n, 0, 100) : dflt;

    private static RolePermissions MergeRolePermissions(string role, JsonObject? patch)
    {
        RolePermissions d = DefaultsFor(role);
        if (patch is null) return d;
        // op sleutel verrijken: ontbrekende sleutel → hardcoded default, niet false.
        double pct = ClampPercent(MoneyApi.Num(patch["maxDiscountPercent"]), d.MaxDiscountPercent);
        // A missing flag keeps the hardcoded default instead of turning into false.
        bool Flag(string key, bool dflt) => MoneyApi.Bool(patch, key) ?? dflt;
        bool canVoid = Flag("canVoid", d.CanVoid);
        bool canRefund = Flag("canRefundWithoutReceipt", d.CanRefundWithoutReceipt);
        bool canApprove = Flag("canApprove", d.CanApprove);
        bool reprint = Flag("reprintNeedsApproval", d.ReprintNeedsApproval);
        bool attach = Flag("canAttachGuest", d.CanAttachGuest);
        // null option-overrides = gebruik GlobalPosConfig.
        return new RolePermissions(
            pct, canVoid, canRefund, canApprove, reprint, attach,
            MoneyApi.Bool(patch, "canOpenAmount") ?? d.CanOpenAmount,
            MoneyApi.Bool(patch, "canPriceOverride") ?? d.CanPriceOverride,
            MoneyApi.Bool(patch, "canAdjustPayment") ?? d.CanAdjustPayment);
    }

    /// <summary>Port van NodePosPermissions.sanitize — schoont de OPGESLAGEN JSON.
    /// Autoriseert nooit iets; schrijven loopt NOOIT hierlangs.</summary>
    public static PosPermissionsConfig Sanitize(JsonObject? raw)
    {
        // A missing or non-object "roles" gives an empty config, so every role resolves to its
        // hardcoded default.
        if (raw?["roles"] is not JsonObject o) return new PosPermissionsConfig();
        var roles = new Dictionary<string, RolePermissions>();
        // Only the configurable roles are read. An "owner" key or any unknown role key in the
        // stored JSON is dropped, and a role whose value is not an object stays absent so Of falls
        // back to Defaults.
        foreach (string r in Configurable)
            // alleen opgeslagen rollen (Object.keys-spiegel) — geen stille defaults
            if (o[r] is JsonObject patch) roles[r] = MergeRolePermissions(r, patch);
        return new PosPermissionsConfig(roles);
    }

    /// <summary>Port van NodePosPermissions.parse: lege of kapotte JSON → leeg config →
    /// defaults. Nooit gooien.</summary>
    public static PosPermissionsConfig Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return new PosPermissionsConfig();
        try
        {
            // Text that parses to an array or scalar is not a JsonObject, so Sanitize gets null
            // and returns an empty config. Only JsonException is caught.
            return Sanitize(JsonNode.Parse(text) as JsonObject);
        }
        catch (JsonException)
        {
            return new PosPermissionsConfig();
        }
    }

    /// <summary>Port van NodePosPermissions.of: owner krijgt altijd de owner-default.
    /// Verder gebruikt de staff de sanitized config waar aanwezig, anders de
    /// roldefault. De ware lock zit server-side; dit is UX-spiegel.</summary>
    public static RolePermissions Of(string? role, PosPermissionsConfig? config)
    {
        // " Waiter " matches "waiter". A null role becomes "", which has no default and gets
        // nothing allowed.
        string r = (role ?? "").Trim().ToLowerInvariant();
        if (r == "owner") return Defaults["owner"];
        // The stored row wins over the hardcoded default. An unknown role with no stored row gets
        // nothing allowed.
        return config?.Roles.GetValueOrDefault(r) ?? DefaultsFor(r);
    }

    /// <summary>Capabilities van een operator: basislaag <see cref="Of"/>
    /// (server-config ?? client-default), waarop de operator-override van het account
    /// de kortings-cap (0–100), void, refund zonder kwitantie en approve vervangt.
    /// Zonder override of voor owner blijft de basis staan.</summary>
    public static RolePermissions ForOperator(string? role, OperatorPos? pos, PosPermissionsConfig? config)
    {
        RolePermissions baseP = Of(role, config);
        // Per-operator overrides never apply to owner. Role is normalized the same way as in Of,
        // so " Owner " also keeps the owner default.
        if (pos == null || (role ?? "").Trim().ToLowerInvariant() == "owner") return baseP;
        return baseP with
        {
            MaxDiscountPercent = Math.Clamp(pos.MaxDiscountPercent, 0, 100),
            CanVoid = pos.CanVoid,
            CanRefundWithoutReceipt = pos.CanRefundWithoutReceipt,
            CanApprove = pos.CanApprove
        };
    }

    /// <summary>Korting boven de kortings-cap van de rol vraagt goedkeuring.</summary>
    public static bool DiscountNeedsApproval(RolePermissions perm, double percent) =>
        percent > perm.MaxDiscountPercent + 1e-9;
}

/// <summary>
/// Shared PIN verification against the server.
/// <para>
/// <c>POST /admin/staff/pin/verify</c> with PIN or badge
/// → <c>{ ok:true, operator }</c> or <c>{ ok:false }</c>. Server is authority,
/// exactly what <see cref="PosPermissions.Of"/>/<see cref="PosPermissions.ForOperator"/>
/// mirrors and never weakens.
/// </para>
/// </summary>
public sealed class StaffPinClient
{
    private readonly MoneyPost _post;
    private readonly MoneyPost? _put;

    public const string VerifyPath = "/admin/staff/pin/verify";
    public const string ManagePath = "/admin/staff/pin";

    public StaffPinClient(MoneyPost post, MoneyPost? put = null)
    {
        _post = post;
        _put = put;
    }

    /// <summary>PIN- or badge-set for a target operator, sent with the manager ticket
    /// when one is given. Throws when no PUT is wired.</summary>
    public Task SetPinAsync(string targetSub, string pin, string managerTicket,
        CancellationToken ct = default) =>
        PutAsync(ManagePath, Body(targetSub, managerTicket, "pin", pin), ct);

    public Task SetBadgeAsync(string targetSub, string badge, string managerTicket,
        CancellationToken ct = default) =>
        PutAsync("/admin/staff/pin/badge", Body(targetSub, managerTicket, "badge", badge), ct);

    /// <summary>
    /// The throw happens as soon as SetPinAsync or SetBadgeAsync is called, before any Task exists,
    /// so callers see a synchronous exception rather than a faulted task when no PUT delegate was
    /// passed.
    /// </summary>
    private Task PutAsync(string path, JsonObject body, CancellationToken ct) =>
        (_put ?? throw new InvalidOperationException("PUT is not wired for StaffPinClient"))(
            path, body, ct);

    private static JsonObject Body(string targetSub, string? ticket, string key, string value)
    {
        var o = new JsonObject { ["targetSub"] = targetSub, [key] = value };
        // A blank or whitespace ticket leaves "managerTicket" out of the body entirely.
        if (!string.IsNullOrWhiteSpace(ticket)) o["managerTicket"] = ticket;
        return o;
    }

    /// <summary>Operator if correct, <c>null</c> if PIN is wrong (server is authority).</summary>
    public async Task<PinOperator?> VerifyPinAsync(string pin, CancellationToken ct = default)
    {
        JsonObject? res = await _post(VerifyPath, new JsonObject { ["pin"] = pin }, ct).ConfigureAwait(false);
        // The operator is decoded only when "ok" reads as true. A missing or false "ok" yields
        // null.
        return MoneyApi.Bool(res, "ok") == true
            ? MoneyApi.Decode<PinOperator>(res!["operator"])
            : null;
    }

    /// <summary>Badge lookup: returns which operator the badge belongs to (null on
    /// mismatch, same truth as keypad). SCHRIJFT/REGISTREERT NOOIT — identify only.</summary>
    public async Task<PinOperator?> VerifyBadgeAsync(string badge, CancellationToken ct = default)
    {
        // Uses the same verify endpoint as the PIN check, sending "badge" in place of "pin".
        JsonObject? res = await _post(VerifyPath, new JsonObject { ["badge"] = badge }, ct).ConfigureAwait(false);
        return MoneyApi.Bool(res, "ok") == true
            ? MoneyApi.Decode<PinOperator>(res!["operator"])
            : null;
    }
}
