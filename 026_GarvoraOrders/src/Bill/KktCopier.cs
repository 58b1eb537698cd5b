/*
 * Reprints the last fiscal document with docNum 0, trying a LAN callback first and the relay
 * second. KktCopyDecision turns a LAN answer or a relay error message into an outcome. A null
 * decision means the LAN answer settled nothing, so the relay is tried next.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Orders.Pay;

namespace Garvora.Orders.Bill;

/// <summary>Outcome of a bare-repeat request, told apart from a non-request (null).</summary>
public abstract record KktCopyOutcome
{
    /// <summary>
    /// The private constructor leaves the nested records as the only subclasses.
    /// </summary>
    private KktCopyOutcome() { }

    public sealed record Printed : KktCopyOutcome
    {
        public static Printed Instance { get; } = new();
    }

    public sealed record Unsupported : KktCopyOutcome
    {
        public static Unsupported Instance { get; } = new();
    }

    public sealed record Failed(string Reason) : KktCopyOutcome;
}

/// <summary>Decides the fate of a LAN answer or a relay error.</summary>
public static partial class KktCopyDecision
{
    /// <summary>
    /// A match anywhere in the message, ignoring case, counts as Unsupported; for example, "HTTP
    /// 404" or "bridge is not connected".
    /// </summary>
    [GeneratedRegex("не умеет|no fiscal device|not configured|unknown command|unsupported|not supported|no such command|404|no bridge|bridge.*not connected", RegexOptions.IgnoreCase)]
    private static partial Regex UnsupportedRx();

    /// <summary>
    /// Outcomes not listed, such as Unreachable, give null so the caller falls through to the
    /// relay.
    /// </summary>
    public static KktCopyOutcome? FromLan(LanSaleOutcome o) => o switch
    {
        LanSaleOutcome.Success => KktCopyOutcome.Printed.Instance,
        LanSaleOutcome.DeviceMissing => KktCopyOutcome.Unsupported.Instance,
        LanSaleOutcome.Failed f => new KktCopyOutcome.Failed(f.Error),
        _ => null
    };

    public static KktCopyOutcome FromRelayError(string message) =>
        UnsupportedRx().IsMatch(message) ? KktCopyOutcome.Unsupported.Instance : new KktCopyOutcome.Failed(message);
}

/// <summary>
/// Reprints the last fiscal sale (<c>fiscal.print-doc {docNum:0}</c>): LAN first,
/// relay second (30 s default timeout, no retry).
/// </summary>
public sealed class KktCopier
{
    public const string Command = "fiscal.print-doc";

    private readonly Func<string, JsonObject, CancellationToken, Task<LanSaleOutcome>>? _lanPrintDoc;
    private readonly IHardwareCommands? _relay;
    private readonly Func<bool> _relayConnected;
    private readonly TimeSpan _relayTimeout;

    public KktCopier(Func<string, JsonObject, CancellationToken, Task<LanSaleOutcome>>? lanPrintDoc,
        IHardwareCommands? relay, Func<bool> relayConnected, TimeSpan? relayTimeout = null)
    {
        _lanPrintDoc = lanPrintDoc; _relay = relay; _relayConnected = relayConnected;
        _relayTimeout = relayTimeout ?? TimeSpan.FromSeconds(30);
    }

    public static JsonObject Payload() => new() { ["docNum"] = 0 };

    public async Task<KktCopyOutcome> PrintLastAsync(string locationId, CancellationToken ct = default)
    {
        bool hadLan = false;
        if (_lanPrintDoc != null)
        {
            LanSaleOutcome lan;
            // Any exception except cancellation becomes Unreachable, which sends the call on to
            // the relay; cancellation propagates.
            try { lan = await _lanPrintDoc(locationId, Payload(), ct).ConfigureAwait(false); }
            catch (Exception e) when (e is not OperationCanceledException)
            { lan = new LanSaleOutcome.Unreachable(e.Message); }
            if (lan != null)
            {
                hadLan = true;
                if (KktCopyDecision.FromLan(lan) is { } decided) return decided;
            }
        }
        // If the LAN answered without deciding and no relay is usable, the result is
        // Failed("offline"); if no LAN answer came, it is Unsupported.
        if (_relay == null || !_relayConnected())
            return hadLan ? new KktCopyOutcome.Failed("offline") : KktCopyOutcome.Unsupported.Instance;
        try
        {
            // One send with no retry; only HardwareCommandException is classified, and other
            // exceptions propagate.
            await _relay.SendAsync(locationId, Command, Payload(), _relayTimeout, ct).ConfigureAwait(false);
            return KktCopyOutcome.Printed.Instance;
        }
        catch (HardwareCommandException e) { return KktCopyDecision.FromRelayError(e.Message); }
    }
}
