using Garvora.Sync;
using Garvora.Sync.Autonomy;
using System.Globalization;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Sync;

/// <summary>
/// The POS sync health snapshot: what is still here on this device and why, read-only over the durable journal.
/// It keeps only what the screens and the support export show. Items are grouped by their effect, and each group
/// lands in the pending bucket and in one or more deeper buckets. A queue reading is 'unavailable' when the journal
/// could not be read: an honest zero never stands where the truth was not known.
/// </summary>
public static class PosSyncHealth
{
    /// <summary>Contract version of this snapshot.</summary>
    public const int V = 1;

    /// <summary>The <c>kind</c> tag carried in every snapshot and export.</summary>
    public const string Kind = "pos-sync-health";

    /// <summary>Device storage criterion: 256 MiB minimum free space remains available.</summary>
    public const long MinFreeBytes = 256L * 1024 * 1024;

    /// <summary>Preparation renewal criterion: renew three days before it ends.</summary>
    public const long RenewAheadMs = 72L * 3600 * 1000;

    /// <summary>The queue age above which connected delivery is slow rather than idle (ten minutes, in ms).</summary>
    private const long DeliverySlowMs = 10L * 60 * 1000;

    /// <summary>Rows per page when the journal is read in pages.</summary>
    public const int PageSize = 256;

    /// <summary>The queues a snapshot reports on.</summary>
    public static readonly IReadOnlyList<string> Queues = ["order", "rpc", "shift", "staff", "clock"];

    /// <summary>Folds the queue's entries into the snapshot, grouped by their effect.</summary>
    public static Snapshot Build(Input i)
    {
        var unavailable = i.Unavailable ?? new HashSet<string>();

        // A null read marks the queue unavailable in the export; 0 means it was read and empty.
        var queueReads = new Dictionary<string, int?>();
        foreach (var q in Queues)
            queueReads[q] = unavailable.Contains(q) ? null : 0;

        var groups = new List<(string Effect, List<Entry> Rows)>();
        var byEffect = new Dictionary<string, int>();
        foreach (var e in i.Entries)
        {
            // Entries without an effect are ignored everywhere, queue counts included.
            if (string.IsNullOrEmpty(e.Effect)) continue;
            // Entries from an unreadable queue must not feed the buckets, or totals would look
            // known.
            if (unavailable.Contains(e.Queue)) continue;

            // Only listed queues are counted, and amount-only rows never raise a queue's count. A
            // null read stays null.
            if (queueReads.TryGetValue(e.Queue, out var n) && n is int have && !e.AmountOnly)
                queueReads[e.Queue] = have + 1;

            // Groups keep first-seen order; byEffect holds each effect's index into groups.
            if (byEffect.TryGetValue(e.Effect, out var at))
                groups[at].Rows.Add(e);
            else
            {
                byEffect[e.Effect] = groups.Count;
                groups.Add((e.Effect, new List<Entry> { e }));
            }
        }

        var pend = new Acc();
        var unc = new Acc();
        var cs = new Acc();
        var bh = new Acc();
        var lo = new Acc();
        var pendingItems = 0;
        long? oldest = null;

        foreach (var group in groups)
        {
            var propagating = group.Rows.Where(r => !r.AmountOnly).ToList();
            // A group of amount-only rows contributes to no bucket.
            if (propagating.Count == 0) continue;

            var money = propagating.Any(e => e.Money);
            long? one = null;
            string? cur = null;
            if (money)
                foreach (var row in group.Rows)
                {
                    // The group's amount is its largest positive row amount, not the sum, so an
                    // order row and its receipt write at 1500 each count once as 1500. Amount-only
                    // rows take part here even though they add no count.
                    if (row.AmountMinor is > 0)
                    {
                        if (one == null || row.AmountMinor > one) one = row.AmountMinor;
                        // The currency is that of the first positive-amount row that names one.
                        if (cur == null && !string.IsNullOrEmpty(row.Currency)) cur = row.Currency;
                    }
                }

            // A group with any uncertain row never counts as stored, even when another row is
            // stored.
            var uncertain = propagating.Any(e => e.Phase == Phase.Uncertain);
            var stored = !uncertain && propagating.Any(e => e.Phase == Phase.Stored);
            var bridge = propagating.Any(e => e.Bridge);

            // PendingItems counts rows while Pending.Count counts groups: one order with a payment
            // and a receipt write gives 2 items and a count of 1.
            pendingItems += propagating.Count;
            // A creation time of zero or below never sets the oldest time.
            foreach (var e in propagating)
                if (e.CreatedAtMs > 0 && (oldest == null || e.CreatedAtMs < oldest))
                    oldest = e.CreatedAtMs;

            // Every group lands in Pending, and the deeper buckets may overlap (uncertain and
            // bridge-held together). LocalOnly takes only groups that fit none of the others.
            pend.Add(money, one, cur);
            if (uncertain) unc.Add(money, one, cur);
            if (stored) cs.Add(money, one, cur);
            if (bridge) bh.Add(money, one, cur);
            if (!uncertain && !stored && !bridge) lo.Add(money, one, cur);
        }

        // Complete is true only when no queue was unavailable.
        return new Snapshot(
            i.LocationId,
            i.InstallationId,
            i.Surface,
            i.NowMs,
            i.LastCloudReceiptMs,
            queueReads.ToDictionary(kv => kv.Key, kv => new QueueRead(kv.Value)),
            Complete: unavailable.Count == 0,
            Pending: pend.Bucket(),
            PendingItems: pendingItems,
            OldestAtMs: oldest,
            Uncertain: unc.Bucket(),
            CloudStored: cs.Bucket(),
            BridgeHeld: bh.Bucket(),
            LocalOnly: lo.Bucket(),
            DeadLetters: i.DeadLetters,
            OthersWaiting: i.OthersWaiting,
            Window: i.Window ?? new Window(),
            Storage: i.Storage ?? new Storage());
    }

    /// <summary>Reads the offline window from the provisioning times, given in seconds.</summary>
    public static Window WindowOf(bool provisioned, long expSec, long syncUntilSec, bool clockUncertain)
    {
        // Unprovisioned or without an expiry, the window reads "none" with no times.
        if (!provisioned || expSec <= 0) return new Window();
        // A doubtful clock keeps the times but marks them "unknown", which turns off every
        // deadline check in NextStep. Seconds become ms: 90 gives 90000.
        return new Window(
            Status: clockUncertain ? "unknown" : "ok",
            ExpMs: expSec * 1000,
            SyncUntilMs: syncUntilSec <= 0 ? null : syncUntilSec * 1000);
    }

    /// <summary>Reads device storage against a requested amount, defaulting to the fixed sync criterion when omitted.</summary>
    public static Storage StorageOf(long? freeBytes, long? needBytes = null)
    {
        // A null, zero or negative request falls back to MinFreeBytes (268435456).
        var need = needBytes is > 0 ? needBytes.Value : MinFreeBytes;
        // A negative free figure is treated as unknown, not as low.
        if (freeBytes is not { } free || free < 0)
            return new Storage("unknown", null, need);
        // Free space equal to the need counts as ok.
        return new Storage(free < need ? "low" : "ok", free, need);
    }

    /// <summary>The wire word of a suggested step.</summary>
    public static string Wire(this Step s) => s switch
    {
        Step.WindowClosed => "window_closed",
        Step.Reconcile => "reconcile",
        Step.Connect => "connect",
        Step.Delivering => "delivering",
        Step.Renew => "renew",
        Step.FreeStorage => "free_storage",
        Step.Unknown => "unknown",
        _ => "none",
    };

    /// <summary>The wire word of a risk level.</summary>
    public static string Wire(this Risk r) => r switch
    {
        Risk.Warn => "warn",
        Risk.Danger => "danger",
        Risk.Unknown => "unknown",
        _ => "ok",
    };

    /// <summary>
    /// The suggested next step, in a fixed precedence: a passed deadline before anything else, a dont-charge-again
    /// holder before any connecting, delivery before renewal, and a falling storage only when nothing else is wrong.
    /// </summary>
    public static Next NextStep(Snapshot h, bool online, long nowMs)
    {
        var w = h.Window;
        var hasPending = h.Pending.Count > 0;
        // Checked first. It needs pending groups, a trusted clock ("ok"), and a sync deadline; now
        // equal to the deadline already counts as passed.
        if (hasPending && w.Status == "ok" && w.SyncUntilMs is { } until && nowMs >= until)
            return new Next(Step.WindowClosed, Risk.Danger, until);
        // Reconcile comes before Connect whether or not the device is online, so unresolved
        // outcomes are never buried under a connect prompt.
        if (h.Uncertain.Count > 0)
            return new Next(Step.Reconcile, Risk.Danger);
        if (hasPending && !online)
            return new Next(Step.Connect, Risk.Warn, w.SyncUntilMs);
        // Warn only past ten minutes: an oldest item exactly 600000 ms old is still Ok. Without a
        // known creation time it stays Ok.
        if (hasPending)
            return new Next(Step.Delivering, h.OldestAtMs is { } o && nowMs - o > DeliverySlowMs ? Risk.Warn : Risk.Ok);
        // Reached only with nothing pending. Fewer than 259200000 ms left warns, and a passed
        // expiry is danger.
        if (w.Status == "ok" && w.ExpMs is { } exp && exp - nowMs < RenewAheadMs)
            return new Next(Step.Renew, nowMs >= exp ? Risk.Danger : Risk.Warn, exp);
        if (h.Storage.Status == "low")
            return new Next(Step.FreeStorage, Risk.Warn);
        // With nothing else to report, an incomplete read still reports Unknown rather than None.
        return h.Complete ? new Next(Step.None, Risk.Ok) : new Next(Step.Unknown, Risk.Unknown);
    }

    /// <summary>
    /// The queue of a journal envelope — mirrors the app's own mapping precedence, path before type.
    /// </summary>
    public static string QueueOf(string route, string type) =>
        route.StartsWith("rpc:cash-shift:", StringComparison.Ordinal) ? "shift"
        : route.StartsWith("rpc:staff", StringComparison.Ordinal) || type.StartsWith("staff.", StringComparison.Ordinal) ? "staff"
        : type.StartsWith("clock.", StringComparison.Ordinal)
          || type.StartsWith("timeclock.", StringComparison.Ordinal) ? "clock"
        : route.StartsWith("rpc:", StringComparison.Ordinal) || route.StartsWith("http:", StringComparison.Ordinal) ? "rpc"
        : "order";

    /// <summary>
    /// Only JSON strings count, trimmed; a whitespace-only string or a number gives null.
    /// </summary>
    static string? Str(JsonObject? o, string k)
        => o?[k] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
           && v.GetValue<string>().Trim() is { Length: > 0 } s ? s : null;

    static double? Num(JsonObject? o, string k)
    {
        if (o?[k] is not JsonValue v) return null;
        switch (v.GetValueKind())
        {
            case System.Text.Json.JsonValueKind.Number:
                return v.GetValue<double>();
            case System.Text.Json.JsonValueKind.String:
                // Numeric strings parse in invariant culture: "12.50" gives 12.5, while "12,50"
                // gives null.
                return double.TryParse(v.GetValue<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out var p)
                    ? p : null;
            default:
                return null;
        }
    }

    /// <summary>A JSON number that fits a long exactly; anything else, a numeric string included, is null.</summary>
    static long? Long(JsonNode? n)
    {
        // A fractional number such as 12.5 also gives null.
        return n is JsonValue v
            && v.GetValueKind() == System.Text.Json.JsonValueKind.Number
            && v.TryGetValue<long>(out var j) ? j : null;
    }

    static long? Minor(double? major, string? currency)
    {
        // !(v > 0) also rejects NaN, and IsFinite rejects the infinities a parsed string can
        // yield.
        if (major is not { } v || !(v > 0) || !double.IsFinite(v)) return null;
        var m = PosMoneyIntents.ToMinor(v, currency);
        // A non-positive result is treated as no amount.
        return m > 0 ? m : null;
    }

    static JsonObject? Parse(string? s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        try
        {
            // Valid JSON that is not an object, such as an array, yields null like malformed text.
            return JsonNode.Parse(s) as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>The optional integer amount of an envelope — an integer of any magnitude stays exact.</summary>
    static long? AmountOf(CommandRecord r, JsonObject? body, string? currency)
    {
        // Precedence: explicit amountMinor, then receipt, cash-shift, order payment total, and
        // last the refund sum.
        if (body == null) return null;
        // An explicit 'amountMinor' is used unscaled.
        if (Long(body["amountMinor"]) is { } am && am > 0)
            return am;
        // A numeric total of 0 does not fall back to "amount": Minor rejects it and the charge
        // stays unknown.
        if (r.Route.StartsWith("rpc:receipts:", StringComparison.Ordinal))
            return Minor(Num(body, "total") ?? Num(body, "amount"), currency);
        if (r.Route.StartsWith("rpc:cash-shift:", StringComparison.Ordinal))
            return Minor(Num(body, "amount"), currency);
        // An order envelope: the order document sits under 'posPayment' with its charge total — never a top-level 'amount'.
        if (Minor(Num(body["posPayment"] as JsonObject, "total"), currency) is { } fare)
            return fare;
        // A refund envelope: its charge is the sum of its refund documents.
        if (body["refunds"] is not JsonArray refunds) return null;
        // One refund document that is not an object or has no usable amount makes the whole charge
        // unknown rather than a partial sum. Refunds of 500 and 300 give 800. An empty array gives
        // null.
        long sum = 0;
        foreach (var node in refunds)
        {
            if (node is not JsonObject doc) return null;
            // An integer amountMinor is taken unscaled before a scaled major amount.
            if ((Long(doc["amountMinor"]) ?? Minor(Num(doc, "amount"), currency)) is not { } minor) return null;
            sum += minor;
        }
        return sum > 0 ? sum : null;
    }

    /// <summary>
    /// The Entry set of a journal — the effect is the order number when the envelope names one, so a receipt write
    /// counts with its order's money. <paramref name="bridgeHeld"/> is the set of operation ids already stored on the
    /// point bridge.
    /// </summary>
    public static IReadOnlyList<Entry> EntriesOf(
        IEnumerable<CommandRecord> records,
        IReadOnlySet<string>? bridgeHeld = null)
    {
        // A null bridge set means nothing is held on the bridge.
        var held = bridgeHeld ?? new HashSet<string>();
        var list = new List<Entry>();
        foreach (var r in records)
        {
            var h = JournalRow.Of(r);
            var e = EntryOf(h, r, held);
            if (e != null) list.Add(e);
        }
        return list;
    }

    /// <summary>Whether a journal row belongs to the health counting at all — quarantined and abandoned rows never count.</summary>
    public static bool Counted(JournalRow h)
        => !h.IsQuarantined
           && h.State is not CommandState.Rejected;

    /// <summary>
    /// Whether a journal row's body must be loaded: financial rows and receipt writes.
    /// </summary>
    public static bool NeedsBody(JournalRow h)
        => h.Financial || h.Route.StartsWith("rpc:receipts:", StringComparison.Ordinal);

    /// <summary>One journal row interpreted into its effect-bucket Entry; <paramref name="r"/> may be null for non-financial rows.</summary>
    public static Entry? EntryOf(JournalRow h, CommandRecord? r, IReadOnlySet<string>? bridgeHeld = null)
    {
        if (!Counted(h)) return null;

        // The document may arrive as a JSON string under "doc". A missing or unparsable one falls
        // back to the payload itself.
        var payload = r == null ? null : Parse(r.PayloadJson);
        var body = Parse(Str(payload, "doc")) ?? payload;
        // Upper-casing lets "eur" and "EUR" share one money total.
        var currency = Str(body, "currency")?.ToUpperInvariant();

        // An "order:" entity wins. Only receipt writes fall back to the body's orderId, so they
        // join their order's group.
        var orderId = h.Entity is { } ent && ent.StartsWith("order:", StringComparison.Ordinal)
            ? ent["order:".Length..]
            : h.Route.StartsWith("rpc:receipts:", StringComparison.Ordinal) ? Str(body, "orderId") : null;

        var q = QueueOf(h.Route, h.Type);
        // Submitted with code "signal_stored" is Stored, any other submitted state is Uncertain,
        // and anything not submitted is Local.
        return new Entry(
            Queue: q,
            // The order is the financial subject; a row without one stays its own group per operation.
            Effect: orderId != null ? $"order:{orderId.ToUpperInvariant()}" : $"op:{h.OperationId}",
            CreatedAtMs: h.CreatedAtMs,
            Money: h.Financial,
            AmountMinor: h.Financial && r != null ? AmountOf(r, body, currency) : null,
            Currency: h.Financial ? currency : null,
            Phase: h.State == CommandState.Submitted ? (h.Code == "signal_stored" ? Phase.Stored : Phase.Uncertain) : Phase.Local,
            Bridge: bridgeHeld != null && bridgeHeld.Contains(h.OperationId));
    }

    /// <summary>Assembles the snapshot from a list of journal records; a null list means the journal could not be read.</summary>
    public static Snapshot FromJournal(
        IReadOnlyList<CommandRecord>? records,
        SyncStatus status,
        long nowMs,
        string locationId,
        string? installationId,
        string surface,
        IReadOnlySet<string>? bridgeHeld = null,
        long? lastCloudReceiptMs = null,
        Window? window = null,
        Storage? storage = null)
    {
        var entries = records != null ? EntriesOf(records, bridgeHeld) : Array.Empty<Entry>();
        // A null record list marks every queue unavailable and leaves dead letters and
        // others-waiting unknown instead of zero.
        return Build(new Input(
            entries,
            nowMs,
            locationId,
            installationId,
            surface,
            records == null ? Queues.ToHashSet() : null,
            lastCloudReceiptMs,
            records != null ? status.Failed : null,
            records != null ? status.OthersWaiting : null,
            window,
            storage));
    }

    /// <summary>
    /// Assembles the snapshot from the journal in pages of <see cref="PageSize"/> rows, so a long queue is never
    /// copied into one list. A journal failure returns the same incomplete shape as an unavailable journal; the
    /// screen never displays a zero pending count in that case.
    /// </summary>
    public static async Task<Snapshot> FromJournalPagedAsync(
        CommandJournal journal,
        SyncStatus status,
        long nowMs,
        string locationId,
        string? installationId,
        string surface,
        IReadOnlySet<string>? bridgeHeld = null,
        long? lastCloudReceiptMs = null,
        Window? window = null,
        Storage? storage = null,
        int pageSize = PageSize)
    {
        var entries = new List<Entry>();
        try
        {
            await journal.ForEachVisibleHeadAsync(
                    pageSize,
                    NeedsBody,
                    page =>
                    {
                        // A row that needs a body but arrives without one is skipped entirely,
                        // rather than counted with an unknown amount.
                        foreach (var (h, r) in page)
                            if (r != null || !NeedsBody(h))
                            {
                                var e = EntryOf(h, r, bridgeHeld);
                                if (e != null) entries.Add(e);
                            }
                    })
                .ConfigureAwait(false);
        }
        catch (JournalWriteException)
        {
            // Entries gathered from earlier pages are dropped. The result is the unavailable
            // shape, with every queue unavailable and Complete false. Other exception types
            // propagate.
            return FromJournal(
                null,
                status,
                nowMs,
                locationId,
                installationId,
                surface,
                bridgeHeld,
                lastCloudReceiptMs,
                window,
                storage);
        }

        // All pages were read, so no queue is unavailable.
        return Build(new Input(
            entries,
            nowMs,
            locationId,
            installationId,
            surface,
            null,
            lastCloudReceiptMs,
            status.Failed,
            status.OthersWaiting,
            window,
            storage));
    }

    /// <summary>The support-export entry — never a row body.</summary>
    public static JsonObject Export(Snapshot h)
    {
        var queues = new JsonObject();
        foreach (var q in Queues)
        {
            // A queue absent from the reads is exported as unavailable with null items.
            var read = h.QueueReads.TryGetValue(q, out var r) ? r : new QueueRead(null);
            queues[q] = new JsonObject
            {
                ["status"] = read.Ok ? "ok" : "unavailable",
                ["items"] = read.Items,
            };
        }
        // Only the pending bucket carries the row count and the oldest time.
        var pend = BucketJson(h.Pending);
        pend["items"] = h.PendingItems;
        pend["oldestAtMs"] = h.OldestAtMs;
        return new JsonObject
        {
            ["v"] = V,
            ["kind"] = Kind,
            ["point"] = new JsonObject { ["locationId"] = h.LocationId },
            ["station"] = new JsonObject { ["installationId"] = h.InstallationId, ["surface"] = h.Surface },
            ["asOfMs"] = h.AsOfMs,
            ["lastCloudReceiptMs"] = h.LastCloudReceiptMs,
            ["queues"] = queues,
            ["complete"] = h.Complete,
            ["pending"] = pend,
            ["uncertain"] = BucketJson(h.Uncertain),
            ["cloudStored"] = BucketJson(h.CloudStored),
            ["bridgeHeld"] = BucketJson(h.BridgeHeld),
            ["localOnly"] = BucketJson(h.LocalOnly),
            ["deadLetters"] = h.DeadLetters,
            ["othersWaiting"] = h.OthersWaiting,
            ["window"] = new JsonObject { ["status"] = h.Window.Status, ["expMs"] = h.Window.ExpMs, ["syncUntilMs"] = h.Window.SyncUntilMs },
            ["storage"] = new JsonObject
            {
                ["status"] = h.Storage.Status,
                ["freeBytes"] = h.Storage.FreeBytes,
                ["needBytes"] = h.Storage.NeedBytes,
            },
        };
    }

    static JsonObject BucketJson(Bucket b) => new()
    {
        ["count"] = b.Count,
        ["money"] = new JsonArray(b.Money.Select(m => (JsonNode)new JsonObject
        {
            ["currency"] = m.Currency,
            ["amountMinor"] = m.AmountMinor,
            ["count"] = m.Count,
        }).ToArray()),
        ["moneyUnknown"] = b.MoneyUnknown,
    };

    /// <summary>Whether a suggested next step points at an attention banner (any risk other than ok).</summary>
    public static bool NeedsAttention(Next next) => next.Risk != Risk.Ok;

    /// <summary>Money totals as text: each currency at its own exponent, joined by " + "; currencies are never summed together.</summary>
    public static string MoneyText(IEnumerable<MoneyTotal> list)
    {
        // An empty list gives an empty string.
        return string.Join(" + ", list.Select(m =>
        {
            var exp = PosMoneyIntents.CurrencyExponent(m.Currency);
            // 1234 at exponent 2 gives 12.34, printed as "12.34 EUR". Exponent 0 prints no
            // decimals.
            var numeric = (decimal)m.AmountMinor / (decimal)Math.Pow(10, exp);
            var s = numeric.ToString("F" + exp, CultureInfo.InvariantCulture);
            return !string.IsNullOrEmpty(m.Currency) ? $"{s} {m.Currency}" : s;
        }));
    }

    /// <summary>What the panel has to say, in a fixed order.</summary>
    public static IReadOnlyList<Line> Lines(Snapshot h, Next next, PosText? text, Func<long, string> time, Func<long, string> date)
    {
        // A null text set falls back to English.
        var t = text ?? PosText.En;
        var l = new List<Line>();
        if (next.Step == Step.WindowClosed)
            l.Add(new Line(PosText.Fill(Strings.WindowClosed(t), ("date", next.AtMs is { } a ? date(a) : "—")), Tone.Danger, "pos-sync-health-window-closed"));
        if (!h.Complete)
            l.Add(new Line(Strings.Incomplete(t), Tone.Warn, "pos-sync-health-incomplete"));
        if (h.Pending.Count > 0)
        {
            // The queue and money lines stay muted only while the suggested step's risk is ok.
            var tone = next.Risk == Risk.Ok ? Tone.Muted : Tone.Warn;
            l.Add(new Line(
                PosText.Fill(Strings.Queue(t), ("n", h.Pending.Count), ("time", h.OldestAtMs is { } o ? time(o) : "—")),
                tone,
                "pos-sync-health-queue"));
            if (h.Pending.Money.Count > 0)
                l.Add(new Line(PosText.Fill(Strings.Money(t), ("money", MoneyText(h.Pending.Money))), tone, "pos-sync-health-money"));
            if (h.Pending.MoneyUnknown > 0)
                l.Add(new Line(PosText.Fill(Strings.MoneyUnknown(t), ("n", h.Pending.MoneyUnknown)), Tone.Warn, "pos-sync-health-money-unknown"));
        }
        if (h.Uncertain.Count > 0)
        {
            // Uncertain amounts are appended after the localized text, so translations need no
            // money placeholder.
            var m = h.Uncertain.Money.Count == 0 ? "" : " · " + MoneyText(h.Uncertain.Money);
            l.Add(new Line(PosText.Fill(Strings.Uncertain(t), ("n", h.Uncertain.Count)) + m, Tone.Danger, "pos-sync-health-uncertain"));
        }
        if (h.BridgeHeld.Count > 0)
            l.Add(new Line(PosText.Fill(Strings.Bridge(t), ("n", h.BridgeHeld.Count)), Tone.Muted, "pos-sync-health-bridge"));
        var w = h.Window;
        // An unknown window replaces the renew and deadline lines. The deadline line shows only
        // while something is pending and the window is not already closed.
        if (w.Status == "unknown")
            l.Add(new Line(Strings.WindowUnknown(t), Tone.Warn, "pos-sync-health-window"));
        else if (next.Step == Step.Renew)
            l.Add(new Line(
                PosText.Fill(Strings.Renew(t), ("date", next.AtMs is { } a ? date(a) : "—")),
                next.Risk == Risk.Danger ? Tone.Danger : Tone.Warn,
                "pos-sync-health-renew"));
        else if (w.Status == "ok" && h.Pending.Count > 0 && next.Step != Step.WindowClosed)
        {
            if (w.ExpMs is { } exp)
                l.Add(new Line(
                    PosText.Fill(Strings.WindowText(t), ("exp", date(exp)), ("until", w.SyncUntilMs is { } u ? date(u) : "—")),
                    Tone.Muted,
                    "pos-sync-health-window"));
        }
        if (h.Storage.Status == "low")
            l.Add(new Line(Strings.StorageLow(t), Tone.Warn, "pos-sync-health-storage"));
        // The last cloud reply is shown only while something is still waiting.
        if (h.Pending.Count > 0 || h.Uncertain.Count > 0)
            l.Add(new Line(
                h.LastCloudReceiptMs is { } cr ? PosText.Fill(Strings.LastCloud(t), ("time", time(cr))) : Strings.LastCloudUnknown(t),
                Tone.Muted,
                "pos-sync-health-last-cloud"));
        return l;
    }

    /// <summary>The user-facing texts, each with its lookup key and English default.</summary>
    public static class Strings
    {
        /// <summary>
        /// Each placeholder in these defaults must match a key passed to PosText.Fill in Lines.
        /// </summary>
        public static string Queue(PosText t) => t["SyncHealthQueue", "Not in the cloud yet: {n} · oldest from {time}"];
        public static string Money(PosText t) => t["SyncHealthMoney", "Amount in queue: {money}"];
        public static string MoneyUnknown(PosText t) => t["SyncHealthMoneyUnknown", "{n} payments with an unknown amount"];
        public static string Uncertain(PosText t) => t["SyncHealthUncertain", "Outcome unknown: {n} — do not charge again"];
        public static string Bridge(PosText t) => t["SyncHealthBridge", "Saved on the point bridge: {n}"];
        public static string WindowText(PosText t) => t["SyncHealthWindow", "Without cloud: new sales until {exp} · sending until {until}"];
        public static string WindowUnknown(PosText t) => t["SyncHealthWindowUnknown", "Offline deadlines unknown — the device clock is in doubt"];
        public static string WindowClosed(PosText t) => t["SyncHealthWindowClosed", "Sending deadline passed on {date} — keep the records and contact the administrator"];
        public static string Renew(PosText t) => t["SyncHealthRenew", "Offline preparation ends {date} — renew it while online"];
        public static string StorageLow(PosText t) => t["SyncHealthStorageLow", "Device storage is almost full — free up space"];
        public static string Incomplete(PosText t) => t["SyncHealthIncomplete", "The queue could not be read — totals are unknown"];
        public static string LastCloud(PosText t) => t["SyncHealthLastCloud", "Last cloud reply: {time}"];
        public static string LastCloudUnknown(PosText t) => t["SyncHealthLastCloudUnknown", "Last cloud reply: unknown"];
    }

    /// <summary>One queued item's meaning for the counts.</summary>
    public sealed record Entry(
        string Queue,
        string Effect,
        long CreatedAtMs,
        bool Money,
        long? AmountMinor = null,
        string? Currency = null,
        Phase Phase = Phase.Local,
        bool Bridge = false,
        bool AmountOnly = false);

    /// <summary>The total of one currency within a bucket.</summary>
    public sealed record MoneyTotal(string? Currency, long AmountMinor, int Count);

    /// <summary>A bucket: how many and, per currency, how much.</summary>
    public sealed record Bucket(int Count, IReadOnlyList<MoneyTotal> Money, int MoneyUnknown)
    {
        public static readonly Bucket Empty = new(0, System.Array.Empty<MoneyTotal>(), 0);
    }

    /// <summary>A queue's read: an absent count means the read failed.</summary>
    public sealed record QueueRead(int? Items)
    {
        public bool Ok => Items is not null;
    }

    /// <summary>The offline window.</summary>
    public sealed record Window(string Status = "none", long? ExpMs = null, long? SyncUntilMs = null);

    /// <summary>Free device storage; NeedBytes names the caller's threshold.</summary>
    public sealed record Storage(string Status = "unknown", long? FreeBytes = null, long? NeedBytes = null);

    /// <summary>The computed snapshot.</summary>
    public sealed record Snapshot(
        string LocationId,
        string? InstallationId,
        string Surface,
        long AsOfMs,
        long? LastCloudReceiptMs,
        IReadOnlyDictionary<string, QueueRead> QueueReads,
        bool Complete,
        Bucket Pending,
        int PendingItems,
        long? OldestAtMs,
        Bucket Uncertain,
        Bucket CloudStored,
        Bucket BridgeHeld,
        Bucket LocalOnly,
        int? DeadLetters,
        int? OthersWaiting,
        Window Window,
        Storage Storage);

    /// <summary>Everything the snapshot is built from, read-only beforehand.</summary>
    public sealed record Input(
        IReadOnlyList<Entry> Entries,
        long NowMs,
        string LocationId,
        string? InstallationId = null,
        string Surface = "windows",
        IReadOnlySet<string>? Unavailable = null,
        long? LastCloudReceiptMs = null,
        int? DeadLetters = null,
        int? OthersWaiting = null,
        Window? Window = null,
        Storage? Storage = null);

    /// <summary>Accumulates one bucket: a count and its amounts, each currency on its own.</summary>
    private sealed class Acc
    {
        public int Count;
        public int Unknown;
        readonly List<(string? Currency, long Amount, int Count)> _money = new();

        public void Add(bool isMoney, long? amount, string? currency)
        {
            // Count grows for every group; Unknown grows only for money groups without an amount.
            Count++;
            if (!isMoney) return;
            if (amount is not { } a)
            {
                Unknown++;
                return;
            }
            // A null currency keeps its own total, separate from every named currency.
            var at = _money.FindIndex(m => m.Currency == currency);
            if (at < 0)
                _money.Add((currency, a, 1));
            else
                _money[at] = (currency, _money[at].Amount + a, _money[at].Count + 1);
        }

        /// <summary>
        /// Totals are ordered by currency code, ordinal, with a null currency sorting as empty, so
        /// it comes first.
        /// </summary>
        public Bucket Bucket() => new(Count, _money
            .OrderBy(m => m.Currency ?? "", StringComparer.Ordinal)
            .Select(m => new MoneyTotal(m.Currency, m.Amount, m.Count))
            .ToList(), Unknown);
    }

    /// <summary>The suggested next step.</summary>
    public enum Step
    {
        /// <summary>
        /// Listed in the order NextStep checks them.
        /// </summary>
        WindowClosed,
        Reconcile,
        Connect,
        Delivering,
        Renew,
        FreeStorage,
        Unknown,
        None,
    }

    /// <summary>Risk level of the suggested step.</summary>
    public enum Risk
    {
        Ok,
        Warn,
        Danger,
        Unknown,
    }

    /// <summary>Whether a stored operation reached the cloud, is unknown, or is still only on the device.</summary>
    public enum Phase
    {
        Local,
        Stored,
        Uncertain,
    }

    /// <summary>Display tone of a line.</summary>
    public enum Tone
    {
        Ok,
        Muted,
        Warn,
        Danger,
    }

    /// <summary>The suggested next step with its risk and the instant it applies.</summary>
    public sealed record Next(Step Step, Risk Risk, long? AtMs = null);

    /// <summary>One panel line: text, tone and the tag the screen stamps on its element.</summary>
    public sealed record Line(string Text, Tone Tone, string Tag);
}
