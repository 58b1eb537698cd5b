using System.Globalization;
using System.Text.Json.Nodes;

namespace Garvora.Orders.KitchenPaper;

/// <summary>
/// The per-station printed-order memory: what a station has printed for an
/// order, the batch/operation identity that links one print attempt, and a
/// verdict that settles whether it happened. A change prints the difference
/// only (the set rule).
/// </summary>
public static class KitchenLedger
{
    /// <summary>The ledger key of a station: a null or empty station id
    /// collapses onto "all".</summary>
    public static string StationKey(string? stationId) =>
        !string.IsNullOrEmpty(stationId) ? stationId : "all";

    /// <summary>Fingerprint of one line's desired batch state: id plus rounded
    /// qty, so a changed qty is a changed fingerprint.</summary>
    public static string LineFingerprint(string lineId, double qty) => lineId + "@" + KitchenJs.Num(qty);

    /// <summary>Stable 32-bit FNV-1a over the ordinally sorted fingerprints
    /// joined with "|", rendered as 8 hex digits. An empty list yields the
    /// offset-basis hash.</summary>
    public static string BatchIdFor(IEnumerable<string> fingerprints)
    {
        List<string> fps = fingerprints.ToList();
        // Ordinal sort makes the id independent of line order, so the same set of changes always
        // yields the same batch id.
        fps.Sort(StringComparer.Ordinal);
        string joined = string.Join("|", fps);
        // FNV-1a runs over UTF-16 chars, not UTF-8 bytes, so a non-ASCII fingerprint hashes
        // differently from a byte-wise FNV-1a.
        uint hash = 2166136261;
        foreach (char c in joined)
        {
            hash ^= c;
            // Relies on unsigned wraparound; in a checked context this multiply would throw
            // OverflowException.
            hash *= 16777619;
        }

        // Always 8 lowercase hex digits, zero-padded.
        return hash.ToString("x8", CultureInfo.InvariantCulture);
    }

    /// <summary>The per-client operation key: one (order, batch, station)
    /// triple names exactly one paper.</summary>
    public static string OpId(string orderId, string batchId, string? stationId) =>
        orderId + ":" + batchId + ":" + StationKey(stationId);

    /// <summary>Canonical reading of one station's sent entry. Accepts only an
    /// object entry carrying a finite non-negative <c>n</c> fence; anything
    /// else yields <c>null</c>, so a corrupt blob never suppresses a paper as
    /// if already sent. Op entries without a string <c>opId</c> and line
    /// entries without a string <c>id</c> are skipped. The raw
    /// <c>kitchenPrints</c> value is never mutated.</summary>
    public static KitchenCanonEntry? CanonEntry(JsonNode? kitchenPrints, string? stationId)
    {
        if (kitchenPrints is not JsonObject allMap) return null;
        if (allMap[StationKey(stationId)] is not JsonObject entry) return null;
        // A missing fence is rejected, not read as 0, so an entry without n can never pass as an
        // already-sent paper.
        if (!entry.ContainsKey("n")) return null;
        double n = KitchenJson.JsNumber(entry["n"]);
        if (!double.IsFinite(n) || n < 0) return null;

        List<KitchenCanonOp> ops = [];
        List<JsonObject> opNodes = [];
        if (entry["ops"] is JsonArray opsArr)
            foreach (JsonNode? o in opsArr)
            {
                if (o is not JsonObject op) continue;
                string? id = KitchenJson.Str(op, "opId");
                if (id is null) continue;
                // The per-op n is taken as read and not checked for finiteness.
                ops.Add(new KitchenCanonOp(id, KitchenJson.Str(op, "by"), KitchenJson.JsNumber(op["n"])));
                // opNodes stays index-aligned with ops, because both are added only after the opId
                // check.
                opNodes.Add(op);
            }

        List<JsonObject> los = [];
        if (entry["l"] is JsonArray lArr)
            foreach (JsonNode? l in lArr)
                if (l is JsonObject lo && KitchenJson.Str(lo, "id") is not null) los.Add(lo);

        return new KitchenCanonEntry(
            n,
            KitchenJson.Str(entry, "at"),
            KitchenJson.Str(entry, "by"),
            KitchenJson.Str(entry, "opId"),
            ops,
            opNodes,
            los,
            entry);
    }

    private static KitchenLedgerEntry EntryFromCanon(KitchenCanonEntry e, long at)
    {
        JsMap<KitchenLedgerLine> lines = [];
        foreach (JsonObject l in e.L)
        {
            double q = KitchenJson.JsNumber(l["q"]);
            // The id is non-null because CanonEntry kept only lines with a string id; lines with q
            // of 0 or less are dropped from the set.
            if (q > 0) lines[KitchenJson.Str(l, "id")!] = new KitchenLedgerLine(
                q,
                KitchenJson.Str(l, "nm") ?? "",
                KitchenJson.Truthy(l["u"]));
        }

        // The cast truncates, so a fractional fence of 2.7 becomes 2.
        return new KitchenLedgerEntry(at, lines, (int)e.N);
    }

    /// <summary>The CONVERGE step, pure: the ledger view with the adopted
    /// canonical entry merged for this station. The server's entry replaces
    /// the local one iff server <c>N</c> is at least local <c>N</c>. The
    /// input ledger is never mutated.</summary>
    public static KitchenPrintLedger Effective(
        string orderId, string stationId, JsonNode? kitchenPrints, KitchenPrintLedger ledger, long nowMs)
    {
        KitchenCanonEntry? e = CanonEntry(kitchenPrints, stationId);
        if (e is null) return ledger;
        KitchenLedgerEntry? local = ledger.Get(orderId, stationId);
        // Ties go to the server: an equal N still adopts the server's entry.
        if (local is not null && local.N > e.N) return ledger;
        KitchenPrintLedger next = ledger.Clone();
        // An existing local time is kept, so converging does not refresh At; nowMs is used only
        // when the station had no entry.
        next.Set(orderId, stationId, EntryFromCanon(e, local?.At ?? nowMs));
        return next;
    }

    /// <summary>The station-level fence for ticket-based surfaces: the
    /// counter and a copy of the lines of the effective entry, or 0 and an
    /// empty set when the station has none.</summary>
    public static (int N, JsMap<KitchenLedgerLine>? L) StationSent(
        string orderId,
        string? stationId,
        JsonNode? kitchenPrints,
        KitchenPrintLedger ledger,
        long nowMs)
    {
        KitchenLedgerEntry? sent = Effective(orderId, stationId, kitchenPrints, ledger, nowMs)
            .Get(orderId, stationId);
        // The lines are cloned, so a caller editing the result cannot change the ledger.
        return (sent?.N ?? 0, sent?.L.Clone() ?? []);
    }

    /// <summary>Wire lines for the claim body: every line of the set, with its
    /// name when known and its untrackable flag.</summary>
    public static List<KitchenCanonLine> ClaimLinesOf(JsMap<KitchenLedgerLine> next) =>
        [.. next.Select(kv => new KitchenCanonLine(
            kv.Key, kv.Value.Q, kv.Value.Nm.Length > 0 ? kv.Value.Nm : null, kv.Value.U))];

    /// <summary>Is our claim the winner? A recorded op with our opId is
    /// "mine" when this screen made it and "theirs" otherwise; without it, a
    /// fence past <paramref name="base"/> is "theirs" and anything else is
    /// "unknown".</summary>
    public static string ClaimVerdict(JsonNode? kitchenPrints, string? stationId, string opId, double @base, string screenId)
    {
        KitchenCanonEntry? entry = CanonEntry(kitchenPrints, stationId);
        if (entry is null) return "unknown";
        KitchenCanonOp? op = entry.Ops.FirstOrDefault(o => o.OpId == opId);
        if (op is not null) return op.By == screenId ? "mine" : "theirs";
        // Without our op recorded, a fence past base means another claim advanced it. An equal or
        // lower fence stays "unknown", never "mine".
        return entry.N > @base ? "theirs" : "unknown";
    }

    // ---- the set delta ---------------------------------------------------

    /// <summary>A cancelled line, or one whose qty is not a finite positive
    /// number, wants nothing.</summary>
    private static double TargetQty(KitchenTicketLine l) =>
        l.Cancelled ? 0 : l.Qty is > 0 and var q && !double.IsNaN(q) && !double.IsInfinity(q) ? q : 0;

    /// <summary>The set rule, pure: what this station has printed for the
    /// order, what each line now wants, and the batch that closes that gap —
    /// or <c>null</c> when the kitchen is current (nothing changed since the
    /// last print). Adding a line prints only the ADDED portion; taking a
    /// portion off prints a struck-out reminder; a remembered line that has
    /// gone from the order is struck through unless it is untrackable (no
    /// name, or an unstable id).</summary>
    public static KitchenPendingBatch? Pending(
        string orderId, string? stationId, IReadOnlyList<KitchenTicketLine> lines, KitchenPrintLedger ledger)
    {
        KitchenLedgerEntry? sent = ledger.Get(orderId, stationId);
        JsMap<KitchenLedgerLine> had = sent?.L ?? [];
        List<KitchenTicketLine> adds = [];
        List<KitchenTicketLine> voids = [];
        JsMap<KitchenLedgerLine> next = [];
        List<string> fingerprints = [];
        HashSet<string> seen = new(StringComparer.Ordinal); // membership only; never enumerated

        foreach (KitchenTicketLine l in lines)
        {
            // A line without an id is ignored entirely: no paper, no set entry, and it never marks
            // a remembered line as seen.
            if (string.IsNullOrEmpty(l.LineId)) continue;
            seen.Add(l.LineId);
            had.TryGetValue(l.LineId, out KitchenLedgerLine? prev);
            double before = prev?.Q ?? 0;
            double want = TargetQty(l);
            // Falls back to the remembered name, so a line whose name went blank can still get a
            // named strike-out later.
            string name = l.Name.Length > 0 ? l.Name : prev?.Nm ?? "";
            // A cancelled no-print line takes the normal path below, so its cancellation still
            // strikes off what was printed.
            if (l.NoPrint && !l.Cancelled)
            {
                // A no-print line never adds paper; a shrink still strikes off
                // what was printed, and the set keeps at most what was printed.
                if (want < before)
                {
                    voids.Add(l with { Qty = KitchenJs.Round3(before - want), Change = "void" });
                    // The fingerprint carries the target qty, not the delta, so the batch id names
                    // the desired state.
                    fingerprints.Add(LineFingerprint(l.LineId, want));
                }

                double keep = Math.Min(before, want);
                if (keep > 0) next[l.LineId] = new KitchenLedgerLine(keep, name, l.UnstableId);
                continue;
            }

            if (want > before)
            {
                // Example: 2 printed and 5 wanted prints 3 as "more"; a first print keeps the
                // caller's Change.
                adds.Add(l with { Qty = KitchenJs.Round3(want - before), Change = before > 0 ? "more" : l.Change });
                fingerprints.Add(LineFingerprint(l.LineId, want));
            }
            else if (want < before)
            {
                voids.Add(l with { Qty = KitchenJs.Round3(before - want), Change = "void" });
                fingerprints.Add(LineFingerprint(l.LineId, want));
            }

            // A line that wants 0 drops out of the set, so a later increase prints it as new.
            if (want > 0) next[l.LineId] = new KitchenLedgerLine(want, name, l.UnstableId);
        }

        foreach (KeyValuePair<string, KitchenLedgerLine> kv in had)
        {
            if (seen.Contains(kv.Key)) continue;
            if (kv.Value.Nm.Length == 0 || kv.Value.U) continue; // untrackable: no struck reminder either
            voids.Add(new KitchenTicketLine { LineId = kv.Key, Name = kv.Value.Nm, Qty = kv.Value.Q, Change = "void" });
            // Qty 0 in the fingerprint marks the line's removal in the batch id.
            fingerprints.Add(LineFingerprint(kv.Key, 0));
        }

        // Null also covers an empty order on a station that never printed.
        if (adds.Count == 0 && voids.Count == 0) return null;
        // Batch numbers start at 1 and follow the remembered fence.
        return new KitchenPendingBatch(BatchIdFor(fingerprints), (sent?.N ?? 0) + 1, adds, voids, next);
    }

    /// <summary>Record that a set was printed to a station. Next time a line
    /// changes the station needs the difference, not the whole order. When
    /// <paramref name="batchNo"/> is null the number is the remembered one
    /// plus one.</summary>
    public static void MarkPrinted(
        KitchenPrintLedger ledger, string orderId, string? stationId, JsMap<KitchenLedgerLine> next,
        int? batchNo, long nowMs)
    {
        // An explicit batchNo is stored as given, even when it is lower than the remembered N.
        int n = batchNo ?? ((ledger.Get(orderId, stationId)?.N ?? 0) + 1);
        // The set is cloned, so later edits to the caller's map do not reach the ledger.
        ledger.Set(orderId, stationId, new KitchenLedgerEntry(nowMs, next.Clone(), n));
    }

    /// <summary>"Mark the set sent": recompute the same delta a ticket print
    /// would and store it with its batch number.</summary>
    public static void MarkPrinted(
        KitchenPrintLedger ledger, string orderId, string? stationId, IReadOnlyList<KitchenTicketLine> lines, long nowMs)
    {
        KitchenPendingBatch? batch = Pending(orderId, stationId, lines, ledger);
        // Nothing is recorded when there is no delta, so N does not advance.
        if (batch is not null) MarkPrinted(ledger, orderId, stationId, batch.Next, batch.BatchNo, nowMs);
    }

    /// <summary>Adopt the server's canonical entry into the local ledger —
    /// unless local already holds a NEWER fence (a local N never decreases;
    /// the check is independent of <c>at</c>).</summary>
    public static void AdoptCanon(
        KitchenPrintLedger ledger, string orderId, string stationId, JsonNode? kitchenPrints, long nowMs)
    {
        KitchenCanonEntry? e = CanonEntry(kitchenPrints, stationId);
        if (e is null) return;
        KitchenLedgerEntry? local = ledger.Get(orderId, stationId);
        // This uses the same rule as Effective, but unlike Effective it stamps nowMs instead of
        // keeping the local time.
        if (local is not null && local.N > e.N) return;
        ledger.Set(orderId, stationId, EntryFromCanon(e, nowMs));
    }
}
