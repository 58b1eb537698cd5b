/*
 * Names the four kiosk outputs and the possible print outcomes, and maps each one to a hyphenated
 * wire string and back. KioskPrintResult records one print attempt, and PresenceOutputs folds a
 * list of results into a JSON object keyed by output wire name. Reprint and attention checks pass
 * the wire string to KioskDeviceContract.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

// Tipurile de ieșire ale kioscului și rezultatul tipăririi per ieșire.

namespace Garvora.Orders.Kiosk;

public enum KioskOutputKind { OrderNumber, GuestReceipt, Kitchen, Fiscal }

public enum KioskOutputOutcome
{
    Done, ScreenOnly, Routed, NotConfigured, Pending, Offline, NoPaper, Error, Unsupported, Unknown,
}

public static class KioskOutputWire
{
    /// <summary>
    /// Values outside the declared members throw ArgumentOutOfRangeException instead of producing a
    /// wire string.
    /// </summary>
    public static string Wire(this KioskOutputKind k)
    {
        return k switch { KioskOutputKind.OrderNumber => "order-number", KioskOutputKind.GuestReceipt => "guest-receipt", KioskOutputKind.Kitchen => "kitchen", KioskOutputKind.Fiscal => "fiscal", _ => throw new ArgumentOutOfRangeException(nameof(k)) };
    }

    public static string Wire(this KioskOutputOutcome o)
    {
        return o switch { KioskOutputOutcome.Done => "done", KioskOutputOutcome.ScreenOnly => "screen-only", KioskOutputOutcome.Routed => "routed", KioskOutputOutcome.NotConfigured => "not-configured", KioskOutputOutcome.Pending => "pending", KioskOutputOutcome.Offline => "offline", KioskOutputOutcome.NoPaper => "no-paper", KioskOutputOutcome.Error => "error", KioskOutputOutcome.Unsupported => "unsupported", KioskOutputOutcome.Unknown => "unknown", _ => throw new ArgumentOutOfRangeException(nameof(o)) };
    }

    public static bool Paper(this KioskOutputKind k) { return k == KioskOutputKind.OrderNumber || k == KioskOutputKind.GuestReceipt; }
    public static bool CanReprint(this KioskOutputKind k) { return KioskDeviceContract.CanReprint(k.Wire()); }
    public static bool NeedsAttention(this KioskOutputOutcome o) { return KioskDeviceContract.NeedsAttention(o.Wire()); }

    /// <summary>
    /// Searches the members in declaration order; an unknown or null string gives null, not the
    /// first member, because the sequence holds nullable values.
    /// </summary>
    public static KioskOutputKind? KindOf(string wire)
    {
        return Enum.GetValues<KioskOutputKind>().Cast<KioskOutputKind?>().FirstOrDefault(k => k.Value.Wire() == wire);
    }

    public static KioskOutputOutcome? OutcomeOf(string wire)
    {
        return Enum.GetValues<KioskOutputOutcome>().Cast<KioskOutputOutcome?>().FirstOrDefault(o => o.Value.Wire() == wire);
    }
}

public sealed record KioskPrintResult(KioskOutputKind Kind, KioskOutputOutcome Outcome, string DeviceId = null, string At = null, bool Reprint = false, string Code = null, string OpId = null)
{
    public bool NeedsAttention => Outcome.NeedsAttention();

    // Doar {outcome, at?} per rezultat.
    public JsonObject PresenceJson()
    {
        // DeviceId, Code, OpId and Reprint are not emitted, and "at" is added only when set.
        var o = new JsonObject { ["outcome"] = Outcome.Wire() };
        if (At != null) o["at"] = At;
        return o;
    }

    // Atestul `outputs`: per kind prezent, ultimul rezultat câștigă.
    public static JsonObject PresenceOutputs(IEnumerable<KioskPrintResult> results)
    {
        var by = new Dictionary<KioskOutputKind, KioskPrintResult>();
        foreach (KioskPrintResult r in results) by[r.Kind] = r;
        var o = new JsonObject();
        foreach (KioskOutputKind k in Enum.GetValues<KioskOutputKind>())
            if (by.TryGetValue(k, out KioskPrintResult r)) o[k.Wire()] = r.PresenceJson();
        return o;
    }
}
