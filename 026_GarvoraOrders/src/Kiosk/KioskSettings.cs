/*
 * Turns a tenant's kiosk JSON into an immutable settings record. Missing or invalid fields fall
 * back to defaults, and timings are clamped to fixed ranges. WithPreview takes a posted draft,
 * parses it the same way through Of, and copies only its ordering and appearance fields onto the
 * persisted settings. Equality is written out so that order-type lists compare by content.
 */
using System.Text.Json.Nodes;

namespace Garvora.Orders.Kiosk;

/// Kiosk tenant config: ordering + payment policy.
public sealed record KioskSettings
{
    public static readonly IReadOnlyList<string> DefaultOrderTypes = ["eat-in", "takeaway"];
    /// <summary>
    /// Only these two values survive parsing of "orderTypes"; anything else is dropped.
    /// </summary>
    private static readonly HashSet<string> KnownTypes = new() { "eat-in", "takeaway" };

    /// Ordering is allowed.
    public bool Enabled { get; init; } = true;
    public IReadOnlyList<string> OrderTypes { get; init; } = DefaultOrderTypes;
    public bool PayAtCounter { get; init; } = true;
    public bool RequirePayment { get; init; } = false;
    public int IdleTimeoutSec { get; init; } = 60;
    public bool AskName { get; init; } = false;
    public bool TipPrompt { get; init; } = false;
    public string? ExitPin { get; init; }

    public bool TerminalPayment { get; init; } = false;
    public string? TerminalDeviceId { get; init; }
    public bool TerminalPrintReceipt { get; init; } = false;
    public bool TerminalFiscal { get; init; } = false;

    public int ConfirmationSec { get; init; } = 20;
    public int IdlePromptSec { get; init; } = 15;
    public KioskAppearance Appearance { get; init; } = new();
    public KioskOutputs Outputs { get; init; } = new();
    public KioskPause Pause { get; init; } = new(false, null, null);
    public string ConfigRevision { get; init; } = KioskDeviceContract.ConfigRevision(null);

    /// Preview merge: persisted policy with the posted draft's order page hints overlaid.
    /// Exit PIN/terminal/pause policy never travels in the public SPA config, so a draft
    /// must not overwrite them.
    public KioskSettings WithPreview(JsonNode? raw) =>
        Of(raw) is not { } p ? this : this with
        {
            OrderTypes = p.OrderTypes,
            PayAtCounter = p.PayAtCounter,
            IdleTimeoutSec = p.IdleTimeoutSec,
            AskName = p.AskName,
            TipPrompt = p.TipPrompt,
            ConfirmationSec = p.ConfirmationSec,
            IdlePromptSec = p.IdlePromptSec,
            Appearance = p.Appearance,
        };

    /// <summary>
    /// Returns null when the node is not a JSON object, and WithPreview then keeps the persisted
    /// settings unchanged. Each flag is read as a nullable bool through B.
    /// </summary>
    public static KioskSettings? Of(JsonNode? raw)
    {
        if (raw is not JsonObject o) return null;
        bool? B(string k) => KioskJson.BoolOrNull(KioskJson.Get(o, k));

        // Keep only known order types; fall back to the defaults when none remain.
        var types = DefaultOrderTypes;
        // Unknown entries and duplicates are removed, keeping first-seen order. For example,
        // ["takeaway","delivery","takeaway"] gives ["takeaway"]. ["delivery"] or an empty array
        // leaves nothing, so the defaults stay.
        if (KioskJson.Get(o, "orderTypes") is JsonArray arr)
        {
            var list = arr.Select(n => KioskJson.RawString(n)).OfType<string>()
                .Where(KnownTypes.Contains).Distinct().ToList();
            if (list.Count > 0) types = list;
        }

        // A pin equal to the "\0server-checked" literal is stored as null, the same as an absent
        // pin.
        var pin = KioskJson.Str(KioskJson.Get(o, "exitPin"));

        // Enabled and PayAtCounter use "!= false", so a missing or non-boolean value counts as
        // true; the other flags need an explicit true. Timings are clamped: an idleTimeoutSec of 5
        // becomes 15 and 900 becomes 600, with 60 when absent; confirmationSec stays within 5–120
        // (default 20) and idlePromptSec within 5–60 (default 15).
        return new KioskSettings
        {
            Enabled = B("enabled") != false,
            OrderTypes = types,
            PayAtCounter = B("payAtCounter") != false,
            RequirePayment = B("requirePayment") == true,
            IdleTimeoutSec = Math.Clamp(KioskJson.Num(KioskJson.Get(o, "idleTimeoutSec")) is { } it
                ? KioskJson.ToInt(it) : 60, 15, 600),
            AskName = B("askName") == true,
            TipPrompt = B("tipPrompt") == true,
            ExitPin = pin is not null and not "\0server-checked" ? pin : null,
            TerminalPayment = B("terminalPayment") == true,
            TerminalDeviceId = KioskJson.Str(KioskJson.Get(o, "terminalDeviceId")),
            TerminalPrintReceipt = B("terminalPrintReceipt") == true,
            TerminalFiscal = B("terminalFiscal") == true,
            ConfirmationSec = Math.Clamp(KioskJson.Num(KioskJson.Get(o, "confirmationSec")) is { } c
                ? KioskJson.ToInt(c) : 20, 5, 120),
            IdlePromptSec = Math.Clamp(KioskJson.Num(KioskJson.Get(o, "idlePromptSec")) is { } i
                ? KioskJson.ToInt(i) : 15, 5, 60),
            Appearance = KioskAppearance.Of(KioskJson.Get(o, "appearance")),
            Outputs = KioskOutputs.Of(o),
            Pause = KioskDeviceContract.NormalizePause(KioskJson.Get(o, "pause")),
            ConfigRevision = KioskDeviceContract.ConfigRevision(o),
        };
    }

    /// <summary>
    /// Spelled out because the generated record equality would compare the OrderTypes list by
    /// reference. SequenceEqual compares it element by element in order, so two parses of the same
    /// JSON are equal.
    /// </summary>
    public bool Equals(KioskSettings? other) =>
        other is not null &&
        Enabled == other.Enabled &&
        OrderTypes.SequenceEqual(other.OrderTypes) &&
        PayAtCounter == other.PayAtCounter &&
        RequirePayment == other.RequirePayment &&
        IdleTimeoutSec == other.IdleTimeoutSec &&
        AskName == other.AskName &&
        TipPrompt == other.TipPrompt &&
        ExitPin == other.ExitPin &&
        TerminalPayment == other.TerminalPayment &&
        TerminalDeviceId == other.TerminalDeviceId &&
        TerminalPrintReceipt == other.TerminalPrintReceipt &&
        TerminalFiscal == other.TerminalFiscal &&
        ConfirmationSec == other.ConfirmationSec &&
        IdlePromptSec == other.IdlePromptSec &&
        Appearance == other.Appearance &&
        Outputs == other.Outputs &&
        Pause == other.Pause &&
        ConfigRevision == other.ConfigRevision;

    /// <summary>
    /// Hashes a subset of the fields that Equals compares, so settings that are equal always hash
    /// equally. Order types are added in sequence, matching the ordered comparison in Equals.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Enabled);
        foreach (var type in OrderTypes) hash.Add(type);
        hash.Add(PayAtCounter);
        hash.Add(IdleTimeoutSec);
        hash.Add(ExitPin);
        hash.Add(Appearance);
        hash.Add(Outputs);
        hash.Add(Pause);
        hash.Add(ConfigRevision);
        return hash.ToHashCode();
    }
}
