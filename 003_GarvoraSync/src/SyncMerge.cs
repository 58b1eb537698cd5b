using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Garvora.Sync;

/// <summary>
/// The per-resource merge strategies: one pure fold per resource (orders,
/// stock, bookings). Each takes the current state and one command and
/// returns the next state together with an <see cref="Outcome" />;
/// <see cref="Rebase{C}" /> replays pending commands over the last
/// canonical snapshot.
/// </summary>
public static class SyncMerge
{
    /// <summary>One outcome class, exactly as the contract names them.</summary>
    public const string Applied = "applied";
    public const string Rejected = "rejected";
    public const string Conflict = "conflict";

    // ------------------------------- helpers --------------------------------

    private static Outcome Ok(string? review = null) => new(Applied, Review: review);
    private static Outcome No(string code) => new(Rejected, Code: code);

    private static string Norm(string? s) => (s ?? "").Trim().ToLowerInvariant();

    private static string Str(JsonObject p, string k) =>
        p.TryGetPropertyValue(k, out var v) && v is JsonValue jv && jv.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? jv.GetValue<string>() : "";

    /// <summary>
    /// Numbers may arrive as integer-valued floats (2.0), so a strict
    /// integer read is tried first, then a parse of the raw text; a
    /// fractional value truncates toward zero, a non-finite one is null.
    /// </summary>
    private static long? Int(JsonObject p, string k)
    {
        if (!p.TryGetPropertyValue(k, out var v) || v is not JsonValue jv || jv.GetValueKind() != System.Text.Json.JsonValueKind.Number) return null;

        // A value that is not a whole number fails this strict read and falls through to the text
        // parse below.
        if (jv.TryGetValue<long>(out var l)) return l;
        if (jv.TryGetValue<int>(out var i)) return i;

        var raw = jv.ToJsonString();

        if (long.TryParse(raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var parsedLong)) return parsedLong;

        if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
            return double.IsFinite(d) ? (long)d : null;

        return null;
    }

    /// <summary>Present AND not JSON null.</summary>
    private static bool Has(JsonObject p, string k) =>
        p.TryGetPropertyValue(k, out var v) && v is not null
        && !(v is JsonValue jv && jv.GetValueKind() == System.Text.Json.JsonValueKind.Null);

    private static bool Bool(JsonObject p, string k) =>
        p.TryGetPropertyValue(k, out var v) && v is JsonValue jv && jv.GetValueKind() == System.Text.Json.JsonValueKind.True;

    private static readonly Dictionary<string, int> LineRanks = new()
    {
        ["new"] = 0, ["in_progress"] = 1, ["ready"] = 2, ["served"] = 3,
    };

    /// <summary>-1 for anything outside the table.</summary>
    public static int LineRank(string? s) => LineRanks.TryGetValue(Norm(s), out var r) ? r : -1;

    /// <summary>"served" is a real step past kitchen, so it counts as fired.</summary>
    public static bool LineFired(string? s) => LineRank(s) >= 1;

    // Order statuses from which an all-ready kitchen moves the order to "ready".
    private static readonly HashSet<string> KitchenOpen = new() { "", "new", "pending", "placed", "in_progress" };

    /// <summary>
    /// A line status only moves forward; the one backward step allowed is
    /// "ready" back to "in_progress" (un-marking a ready dish). An unknown
    /// status leaves the line as it is.
    /// </summary>
    public static string LineStatusNext(string? cur, string? next)
    {
        var a = LineRank(cur);
        var b = LineRank(next);

        // An unknown target keeps the current status, though normalized.
        if (b < 0) return Norm(cur);
        // Equal ranks are refused too, and ready back to in_progress is the only step down that
        // passes.
        if (b <= a && !(Norm(cur) == "ready" && Norm(next) == "in_progress")) return Norm(cur);

        return Norm(next);
    }

    // --------------------------------- orders ---------------------------------

    /// <summary>
    /// Sorts lines, payments and refunds by their ids (ordinal), so that two
    /// builds of the same order compare and serialize alike, and recomputes
    /// the total, the net paid amount and the payment status from them.
    /// The total is recomputed here, never trusted from the caller.
    /// </summary>
    public static Order Normalize(Order o)
    {
        var lines = o.Lines.OrderBy(l => l.LineId, StringComparer.Ordinal).ToList();
        var payments = o.Payments.OrderBy(p => p.PaymentId, StringComparer.Ordinal).ToList();
        var refunds = o.Refunds.OrderBy(r => r.RefundId, StringComparer.Ordinal).ToList();

        // Removed lines do not count toward the total.
        var total = lines.Where(l => !l.Removed).Sum(l => l.Qty * l.PriceMinor);
        var paid = payments.Sum(p => p.AmountMinor);
        var refunded = refunds.Sum(r => r.AmountMinor);
        var net = paid - refunded;

        string pm;

        // Any refund puts the order in a refund state; 1000 paid with 1000 refunded is "refunded",
        // with 400 refunded "partially_refunded".
        if (refunded > 0)
            pm = net <= 0 ? "refunded" : "partially_refunded";
        else if (net <= 0)
            pm = "unpaid";
        else
            pm = net < total ? "partially_paid" : "paid";

        return o with
        {
            Lines = lines, Payments = payments, Refunds = refunds,
            TotalMinor = total, PaidMinor = net, PaymentStatus = pm,
        };
    }

    /// <summary>
    /// The order status implied by its own lines, null when nothing changes.
    ///
    /// Removed and served lines are ignored. When every remaining line is
    /// ready, an order still in an open kitchen state becomes "ready"; when
    /// some line is still moving, a "ready" order goes back to
    /// "in_progress". With nothing open the status stands.
    /// </summary>
    public static string? KitchenStatus(string? status, IReadOnlyList<Line> lines)
    {
        var open = lines.Where(l => !l.Removed && Norm(l.Status) != "served").ToList();

        // An order with no lines, or only removed or served ones, keeps its status.
        if (open.Count == 0) return null;

        var s = Norm(status);

        if (open.All(l => Norm(l.Status) == "ready"))
        {
            // An order that is already ready yields null, meaning no change.
            return KitchenOpen.Contains(s) && s != "ready" ? "ready" : null;
        }

        return s == "ready" ? "in_progress" : null;
    }

    private static Order Reconciled(Order o)
    {
        var next = KitchenStatus(o.Status, o.Lines);

        return next == null ? o : o with { Status = next };
    }

    // The transition graph. Linear states are a rank table; reopening and the
    // terminal blocks are the only special cases.
    private static readonly Dictionary<string, int> OrderRanks = new()
    {
        ["new"] = 0, ["pending"] = 0, ["placed"] = 1, ["in_progress"] = 2, ["ready"] = 3,
        ["awaiting_pickup"] = 4, ["delivering"] = 5, ["delivered"] = 6,
        ["paid"] = 7, ["completed"] = 7, ["closed"] = 7,
    };

    private static readonly HashSet<string> OrderTerminal = new() { "cancelled", "rejected", "superseded", "refunded" };

    public static bool KnownOrderStatus(string? s) => OrderRanks.ContainsKey(Norm(s)) || OrderTerminal.Contains(Norm(s));

    /// <summary>Back to "in_progress" from a finished (rank 7) or cancelled order.</summary>
    private static bool Reopening(string? cur, string? next) =>
        Norm(next) == "in_progress" && (OrderRanks.TryGetValue(Norm(cur), out var r) && r == 7 || Norm(cur) == "cancelled");

    /// <summary>
    /// Null when the status change is allowed, else the rejection code.
    /// Superseded and refunded are never set directly; reopening needs the
    /// hall-admin right; a terminal order stays put; cancelling or rejecting
    /// a paid order needs a void, and rejecting is only possible up to
    /// "placed". Otherwise a status moves forward only, except that a
    /// delivery may fall back to awaiting pickup.
    /// </summary>
    public static string? Transition(string? cur, string? next, long paidMinor, Rights rights)
    {
        var a = Norm(cur);
        var b = Norm(next);

        // An unknown target is a validation error, not an invalid transition, and a same-status
        // set only succeeds when the status is known.
        if (!KnownOrderStatus(b)) return Code.Validation;
        if (a == b) return null;

        if (b == "superseded" || b == "refunded") return Code.InvalidTransition;

        // Reopening is tested before the terminal block, so a cancelled order can still reopen for
        // a hall admin.
        if (Reopening(a, b)) return rights.HallAdmin ? null : Code.Forbidden;

        if (OrderTerminal.Contains(a)) return Code.InvalidTransition;

        if (b == "cancelled" || b == "rejected")
        {
            if (paidMinor > 0) return Code.VoidRequired;

            // An unknown current status counts as rank 0 here, so rejecting it is allowed.
            if (b == "rejected" && (OrderRanks.TryGetValue(a, out var from) ? from : 0) > OrderRanks["placed"])
                return Code.InvalidTransition;

            return null;
        }

        // From an unknown current status any known target is allowed.
        if (!OrderRanks.TryGetValue(a, out var rank)) return null;
        // Statuses sharing a rank may swap, so paid, completed and closed pass between each other.
        if (OrderRanks[b] >= rank) return null;
        if (a == "delivering" && b == "awaiting_pickup") return null;

        return Code.InvalidTransition;
    }

    /// <summary>Every command type the order fold accepts.</summary>
    public static IReadOnlySet<string> OrderCommandTypes { get; } = new HashSet<string>()
    {
        "order.create", "order.lines.add", "order.lines.update", "order.lines.remove",
        "order.status.set", "order.payment.add", "order.refund.add", "order.void",
    };

    public static IReadOnlySet<string> BookingCommandTypes { get; } = new HashSet<string>()
    { "booking.create", "appointment.create", "room.assign", "slot.reserve", "booking.cancel" };

    // ------------------------------ value types --------------------------------
    //
    // An Order may be null (unknown id), so every apply takes the current one
    // nullable and returns the new one plus its Outcome as a tuple.

    /// <summary>A wire command: its identity, type, payload, and (where the contract names one) base version and grant.</summary>
    public sealed record Command(
        string OperationId,
        string Type,
        JsonObject Payload,
        string? BaseVersion = null,
        string? Grant = null,
        JsonObject? Fact = null,
        string? ActorSub = null)
    {
        /// <summary>A fact records something that already happened; it is one when its Fact object is present and non-empty.</summary>
        public bool IsFact => Fact is { Count: > 0 };
    }

    /// <summary>Rights arrive resolved; they are not re-evaluated here.</summary>
    public sealed record Rights(bool HallAdmin, bool Void)
    {
        public static Rights All { get; } = new(true, true);
    }

    /// <summary>
    /// Everything apply needs that is not in the command: the caller's
    /// resolved rights and whether the envelope's grant is fresh.
    /// GrantFresh defaults to true.
    /// </summary>
    public sealed record Context(Rights Rights, bool GrantFresh = true)
    {
        /// <summary>
        /// The parameterless context grants every right with a fresh grant.
        /// </summary>
        public Context() : this(SyncMerge.Rights.All) { }
    }

    /// <summary>
    /// What the caller's side effects key on: <see cref="Applied" /> with
    /// an optional advisory <see cref="Review" />; <see cref="Rejected" />
    /// with a <see cref="Code" />; <see cref="Conflict" /> for a booking
    /// collision on a concrete resource - Holder names the existing
    /// booking, Options the presented alternatives.
    /// </summary>
    public sealed record Outcome(string State, string? Code = null, string? Review = null,
        string? Holder = null, IReadOnlyList<Option>? Options = null)
    {
        public bool Equals(Outcome? other) =>
            other is not null
            && State == other.State
            && Code == other.Code
            && Review == other.Review
            && Holder == other.Holder
            && (Options != null ? other.Options != null && Options.SequenceEqual(other.Options) : other.Options == null);

        /// <summary>
        /// Options contribute only their count to the hash, so equal outcomes, whose options
        /// compare by sequence, still hash alike.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(State, Code, Review, Holder, Options?.Count);
    }

    /// <summary>One presented alternative on a booking conflict.</summary>
    public sealed record Option(string Kind, string? ResourceId = null, long? From = null, long? To = null);

    // ----------------------------------- line ------------------------------------

    /// <summary>One order line; Removed marks a tombstone and defaults to false.</summary>
    public sealed record Line(string LineId, string ItemId, long Qty, long PriceMinor, string Status, bool Removed = false);

    public sealed record Payment(string PaymentId, long AmountMinor, string Method);
    public sealed record Refund(string RefundId, long AmountMinor);

    /// <summary>
    /// Lines merge by union on line_id, payments by union on payment_id,
    /// refunds by union on refund_id. The payment book is folded into
    /// Total/Paid/PaymentStatus by <see cref="Normalize(Order)" />.
    /// </summary>
    public sealed record Order
    {
        public Order(string id, string status, IReadOnlyList<Line>? lines = null,
            IReadOnlyList<Payment>? payments = null, IReadOnlyList<Refund>? refunds = null)
        {
            Id = id;
            Status = status;
            Lines = lines ?? Array.Empty<Line>();
            Payments = payments ?? Array.Empty<Payment>();
            Refunds = refunds ?? Array.Empty<Refund>();
        }

        public string Id { get; init; }
        public string Status { get; init; }
        public IReadOnlyList<Line> Lines { get; init; }
        public IReadOnlyList<Payment> Payments { get; init; }
        public IReadOnlyList<Refund> Refunds { get; init; }

        // Identity, collection contents AND every carried total are compared,
        // so two orders rebuilt from fresh lists are equal when their contents are.
        public long TotalMinor { get; init; }
        public long PaidMinor { get; init; }
        public string PaymentStatus { get; init; } = "unpaid";

        public bool Equals(Order? other) =>
            other is not null
            && Id == other.Id
            && Status == other.Status
            && Lines.SequenceEqual(other.Lines)
            && Payments.SequenceEqual(other.Payments)
            && Refunds.SequenceEqual(other.Refunds)
            && TotalMinor == other.TotalMinor
            && PaidMinor == other.PaidMinor
            && PaymentStatus == other.PaymentStatus;

        public override int GetHashCode() =>
            HashCode.Combine(Id, Status, Lines.Count, Payments.Count, Refunds.Count, TotalMinor, PaidMinor);
    }

    public static class Code
    {
        public const string Validation = "validation";
        public const string NotFound = "not_found";
        public const string Forbidden = "forbidden";
        public const string StaleGrant = "stale_grant";
        public const string Unsupported = "unsupported_type";
        public const string InvalidTransition = "invalid_transition";
        public const string VoidRequired = "void_required";
        public const string LineFired = "line_fired";
        public const string LineRemoved = "line_removed";
        public const string RefundExceedsPaid = "refund_exceeds_paid";
        public const string ResourceTaken = "resource_taken";
    }

    /// <summary>Advisory labels carried on an applied outcome.</summary>
    public static class Review
    {
        public const string Overpaid = "overpaid";
        public const string RefundExceedsPaid = "refund_exceeds_paid";
        public const string StaleGrantFact = "stale_grant_fact";
    }

    private static Line LineOf(JsonNode? v) =>
        v is JsonObject o
            ? new Line(Str(o, "lineId"), Str(o, "itemId"), Int(o, "qty") ?? 0, Int(o, "priceMinor") ?? 0, Str(o, "status"), Bool(o, "removed"))
            : new Line("", "", 0, 0, "");

    private static List<Line> LinesOf(JsonObject p, string k) =>
        p.TryGetPropertyValue(k, out var v) && v is JsonArray arr ? arr.Select(LineOf).ToList() : new List<Line>();

    private static List<JsonObject> Objects(JsonObject p, string k) =>
        p.TryGetPropertyValue(k, out var v) && v is JsonArray arr
            ? arr.Select(x => x as JsonObject ?? new JsonObject()).ToList()
            : new List<JsonObject>();

    private static bool ValidLine(Line l) =>
        l.LineId.Length > 0 && l.Qty > 0 && l.PriceMinor >= 0 && (l.Status.Length == 0 || LineRank(l.Status) >= 0);

    private static Line Fresh(Line l) =>
        l with { Status = Norm(l.Status.Length == 0 ? "new" : l.Status), Removed = false };

    public static (Order? Next, Outcome Out) ApplyOrder(Order? cur, Command cmd, Context cx)
    {
        var p = cmd.Payload;

        if (!OrderCommandTypes.Contains(cmd.Type)) return (cur, No(Code.Unsupported));

        if (cur == null)
        {
            if (cmd.Type != "order.create") return (cur, No(Code.NotFound));

            var (created, outcome) = Create(null, p);

            // A failed create of an unknown id returns null, so no order comes into being.
            return (outcome.State == Applied && created != null ? Normalize(created) : cur, outcome);
        }

        (Order Next, Outcome Out) r;

        switch (cmd.Type)
        {
            case "order.create":
                var c = Create(cur, p);
                r = (c.Next ?? cur, c.Out);
                break;
            case "order.lines.add": r = LinesAdd(cur, p); break;
            case "order.lines.update": r = LineUpdate(cur, p); break;
            case "order.lines.remove": r = LinesRemove(cur, p); break;
            case "order.status.set": r = StatusSet(cur, p, cmd, cx); break;
            case "order.payment.add": r = PaymentAdd(cur, p); break;
            case "order.refund.add": r = RefundAdd(cur, p, cmd, cx); break;
            // The type set is already checked, so only "order.void" reaches the default branch.
            default: r = OrderVoid(cur, cmd, cx); break;
        }

        // Any outcome other than applied returns the original order unchanged, so a rejected
        // command leaves nothing half-applied.
        if (r.Out.State != Applied) return (cur, r.Out);

        // Every applied change goes through Normalize, so totals and payment status always match
        // the lines and payments just written.
        return (Normalize(r.Next), r.Out);
    }

    private static Payment Pay(JsonObject pm) =>
        new(Str(pm, "paymentId"), Int(pm, "amountMinor") ?? 0, Str(pm, "method"));

    private static (Order? Next, Outcome Out) Create(Order? o, JsonObject p)
    {
        var id = Str(p, "orderId");
        if (id == "") return (o, No(Code.Validation));

        var incoming = LinesOf(p, "lines");
        if (!incoming.All(ValidLine)) return (o, No(Code.Validation));

        var incomingPays = Objects(p, "payments");
        // A payment needs an id and a strictly positive amount; one bad entry rejects the whole
        // create.
        if (incomingPays.Any(pm => Str(pm, "paymentId") == "" || !((Int(pm, "amountMinor") ?? 0) > 0)))
            return (o, No(Code.Validation));

        // Replay collapses here (create of an existing id): lines and
        // payments union on their ids and reconcile, never overwrite — a
        // replayed create must not erase progress.
        if (o == null)
        {
            // A blank status on create becomes "new"; it is normalized but not checked against the
            // known statuses.
            var status = Norm(Str(p, "status"));
            var lines = new List<Line>();
            foreach (var l in incoming)
                if (!lines.Any(x => x.LineId == l.LineId)) lines.Add(Fresh(l));

            var pays = new List<Payment>();
            foreach (var pm in incomingPays)
                if (!pays.Any(x => x.PaymentId == Str(pm, "paymentId"))) pays.Add(Pay(pm));

            return (new Order(id, status == "" ? "new" : status, lines, pays), Ok());
        }

        var mergedLines = o.Lines.ToList();
        var grew = false;
        foreach (var l in incoming)
        {
            if (!mergedLines.Any(x => x.LineId == l.LineId))
            {
                mergedLines.Add(Fresh(l));
                grew = true;
            }
        }

        var next = o with { Lines = mergedLines };

        // Kitchen status is reconciled only when new lines actually arrived; a replay that adds
        // nothing leaves the status as it is.
        if (grew) next = Reconciled(next);

        // On a replayed create, incoming payments are merged only while the stored book sums to
        // zero, so a replay cannot add payments to an order that already holds money.
        if (incomingPays.Count > 0 && next.Payments.Sum(x => x.AmountMinor) == 0)
        {
            var book = next.Payments.ToList();
            foreach (var pm in incomingPays)
                if (!book.Any(x => x.PaymentId == Str(pm, "paymentId"))) book.Add(Pay(pm));

            next = next with { Payments = book };
        }

        return (next, Ok());
    }

    private static (Order Next, Outcome Out) LinesAdd(Order o, JsonObject p)
    {
        var incoming = LinesOf(p, "lines");

        if (incoming.Count == 0 || !incoming.All(ValidLine)) return (o, No(Code.Validation));

        var merged = o.Lines.ToList();
        var grew = false;
        foreach (var l in incoming)
        {
            if (!merged.Any(x => x.LineId == l.LineId))
            {
                merged.Add(Fresh(l));
                grew = true;
            }
        }

        var next = o with { Lines = merged };

        return (grew ? Reconciled(next) : next, Ok());
    }

    private static (Order Next, Outcome Out) LineUpdate(Order o, JsonObject p)
    {
        var lineId = Str(p, "lineId");
        if (lineId == "" || !p.TryGetPropertyValue("fields", out var fv) || fv is not JsonObject fields)
            return (o, No(Code.Validation));

        var index = o.Lines.ToList().FindIndex(x => x.LineId == lineId);
        if (index < 0) return (o, No(Code.NotFound));

        var cur = o.Lines[index];
        if (cur.Removed) return (o, No(Code.LineRemoved));

        // `fields` is a batch: `qty` (the quantity edit) and `status`
        // (the kitchen step), applied in one merge.
        long? qty = null;
        if (Has(fields, "qty"))
        {
            if (Int(fields, "qty") is not long q || q <= 0)
                return (o, No(Code.Validation));
            // A new quantity on a line that has reached the kitchen is refused; sending its
            // current quantity again is allowed, so a replayed edit still succeeds.
            if (q != cur.Qty && LineFired(cur.Status)) return (o, No(Code.LineFired));
            qty = q;
        }

        string? status = null;

        if (Has(fields, "status"))
        {
            status = Str(fields, "status");
            if (LineRank(status) < 0) return (o, No(Code.Validation));
        }

        if (qty is { } qv) cur = cur with { Qty = qv };
        // The status goes through LineStatusNext, so a stale or repeated step cannot move a line
        // backwards, apart from ready back to in_progress.
        if (status != null) cur = cur with { Status = LineStatusNext(cur.Status, status) };

        var merged = o.Lines.ToList();
        merged[index] = cur;

        // Reconciled runs even for a quantity-only edit, and it may move the order between ready
        // and in_progress.
        return (Reconciled(o with { Lines = merged }), Ok());
    }

    private static (Order Next, Outcome Out) LinesRemove(Order o, JsonObject p)
    {
        var ids = new List<string>();
        if (p.TryGetPropertyValue("lineIds", out var lv) && lv is JsonArray arr)
            foreach (var x in arr)
                if (x is JsonValue jv && jv.GetValueKind() == System.Text.Json.JsonValueKind.String)
                    ids.Add(jv.GetValue<string>());
        if (Str(p, "lineId") != "") ids.Add(Str(p, "lineId"));

        if (ids.Count == 0) return (o, No(Code.Validation));

        // Every id is checked before any line is touched, so one unknown or fired line rejects the
        // whole batch.
        foreach (var id in ids)
        {
            var line = o.Lines.FirstOrDefault(l => l.LineId == id);
            if (line == null) return (o, No(Code.NotFound));
            // A line already removed may be listed again; removing it twice is allowed even if it
            // had been fired.
            if (!line.Removed && LineFired(line.Status)) return (o, No(Code.LineFired));
        }

        // Tombstones, not deletions: the line stays in the order, marked
        // removed, and drops out of the total.
        var lines = o.Lines.Select(l => ids.Contains(l.LineId) ? l with { Removed = true } : l).ToList();

        return (Reconciled(o with { Lines = lines }), Ok());
    }

    private static (Order Next, Outcome Out) StatusSet(Order o, JsonObject p, Command cmd, Context cx)
    {
        var s = Str(p, "status");
        if (s == "") return (o, No(Code.Validation));

        // The paid amount is recomputed here rather than read from the stored order, so the
        // void-required check uses the current net paid.
        var cur = Normalize(o);
        var errCode = Transition(cur.Status, s, cur.PaidMinor, cx.Rights);
        if (errCode != null) return (o, No(errCode));

        // A reopening on a stale grant is refused unless it is a fact; this runs after the rights
        // check, so a missing right is reported as forbidden first.
        if (Reopening(cur.Status, s) && !cx.GrantFresh && !cmd.IsFact)
            return (o, No(Code.StaleGrant));

        return (o with { Status = Norm(s) }, Ok());
    }

    private static (Order Next, Outcome Out) PaymentAdd(Order o, JsonObject p)
    {
        var id = Str(p, "paymentId");
        var amt = Int(p, "amountMinor") ?? 0;

        if (id == "" || amt <= 0) return (o, No(Code.Validation));

        // Union on payment_id: re-adding an existing id is a no-op.
        if (o.Payments.Any(x => x.PaymentId == id)) return (o, Ok());

        var next = Normalize(o with { Payments = o.Payments.Append(new Payment(id, amt, Str(p, "method"))).ToList() });

        // An overpayment is still applied; it only carries the overpaid label.
        return (next, next.PaidMinor > next.TotalMinor ? Ok(Review.Overpaid) : Ok());
    }

    private static (Order Next, Outcome Out) RefundAdd(Order o, JsonObject p, Command cmd, Context cx)
    {
        var id = Str(p, "refundId");
        var amt = Int(p, "amountMinor") ?? 0;

        if (id == "" || amt <= 0) return (o, No(Code.Validation));

        // Union on refund_id: a replayed refund is a no-op.
        if (o.Refunds.Any(x => x.RefundId == id)) return (o, Ok());

        // A stale grant refuses a command but only labels a fact: the refund
        // already happened at the counter.
        string? review = null;

        if (!cx.GrantFresh)
        {
            if (!cmd.IsFact) return (o, No(Code.StaleGrant));

            review = Review.StaleGrantFact;
        }

        // Refunds beyond what was paid are refused, or labeled on a fact.
        if (o.Refunds.Sum(x => x.AmountMinor) + amt > o.Payments.Sum(x => x.AmountMinor))
        {
            if (!cmd.IsFact) return (o, No(Code.RefundExceedsPaid));

            // With ??= a stale-grant label already set takes precedence over the excess label.
            review ??= Review.RefundExceedsPaid;
        }

        var next = o with { Refunds = o.Refunds.Append(new Refund(id, amt)).ToList() };

        return (next, Ok(review));
    }

    private static (Order Next, Outcome Out) OrderVoid(Order o, Command cmd, Context cx)
    {
        // Idempotent, before ANY gate: replaying an applied void is a no-op.
        if (Norm(o.Status) == "cancelled") return (o, Ok());
        // The void right is checked after the idempotent return, so replaying a void already
        // applied succeeds even without the right.
        if (!cx.Rights.Void) return (o, No(Code.Forbidden));

        string? review = null;

        if (!cx.GrantFresh)
        {
            if (!cmd.IsFact) return (o, No(Code.StaleGrant));

            review = Review.StaleGrantFact;
        }

        // Any other terminal order cannot be voided.
        if (OrderTerminal.Contains(Norm(o.Status)))
            return (o, No(Code.InvalidTransition));

        return (o with { Status = "cancelled" }, Ok(review));
    }

    // --------------------------------- stock -----------------------------------

    /// <summary>moveId, itemId, deltaQty, reason - the fold's dedupe key is MoveId.</summary>
    public sealed record Move(string MoveId, string ItemId, long DeltaQty, string Reason);

    /// <summary>itemId, qty - the computed level of one item.</summary>
    public sealed record Level(string ItemId, long Qty);

    /// <summary>
    /// The stock aggregate's replayed form: Moves is the append-only log in
    /// apply order, Levels the computed per-item sum, recomputed after every
    /// command by <see cref="Normalize(Stock)" />.
    /// </summary>
    public sealed record Stock
    {
        public Stock(IReadOnlyList<Move>? moves = null)
        {
            Moves = moves ?? Array.Empty<Move>();
        }

        public IReadOnlyList<Level> Levels { get; init; } = Array.Empty<Level>();
        public IReadOnlyList<Move> Moves { get; init; }

        // Record equality would compare the lists by reference; compare
        // their contents instead, so rebuilt lists with the same entries
        // are equal.
        public bool Equals(Stock? other) =>
            other is not null && Levels.SequenceEqual(other.Levels) && Moves.SequenceEqual(other.Moves);

        public override int GetHashCode() => HashCode.Combine(Levels.Count, Moves.Count);
    }

    /// <summary>Sums the moves per item and lists the levels sorted by item id (ordinal).</summary>
    public static Stock Normalize(Stock s)
    {
        var sum = new Dictionary<string, long>();
        foreach (var m in s.Moves)
            sum[m.ItemId] = sum.GetValueOrDefault(m.ItemId) + m.DeltaQty;

        return s with { Levels = sum.Keys.OrderBy(k => k, StringComparer.Ordinal).Select(k => new Level(k, sum[k])).ToList() };
    }

    /// <summary>The item's stock after the first n moves of the log.</summary>
    public static long QtyAt(Stock s, string itemId, int n) =>
        s.Moves.Take(n).Where(m => m.ItemId == itemId).Sum(m => m.DeltaQty);

    /// <summary>
    /// The version a snapshot carries: the move count it was computed
    /// from, as a string.
    /// </summary>
    public static string Version(Stock s) => s.Moves.Count.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Folds one stock.move/stock.count into the item's log. A move carries
    /// a non-zero signed deltaQty. A count records what is on hand: the
    /// delta appended is the counted quantity minus the level at the base
    /// version (or at the end of the log when there is none); a base
    /// version past the log is a validation error. A move's identity is its
    /// moveId, else the operation id, so a replay is a no-op.
    /// </summary>
    public static (Stock? Next, Outcome Out) ApplyStock(Stock? cur, Command cmd)
    {
        var p = cmd.Payload;
        var itemId = Str(p, "itemId").Trim();

        if (itemId == "") return (cur, No(Code.Validation));

        var stock = cur ?? new Stock();
        var claimed = Str(p, "moveId");
        var id = claimed == "" ? cmd.OperationId : claimed;

        // A replayed move id returns the normalized current stock as applied, before the type is
        // checked, so a replay never appends a second move.
        if (stock.Moves.Any(m => m.MoveId == id)) return (Normalize(stock), Ok());

        switch (cmd.Type)
        {
            case "stock.move":
                var delta = Int(p, "deltaQty") ?? 0;
                // A zero or missing delta is rejected, so every logged move changes the level.
                if (delta == 0) return (cur, No(Code.Validation));
                // A missing or empty reason is logged as "move".
                stock = stock with { Moves = stock.Moves.Append(new Move(id, itemId, delta, Str(p, "reason") is var r && r != "" ? r : "move")).ToList() };
                break;

            case "stock.count":
                if (Int(p, "countedQty") is not long counted || counted < 0) return (cur, No(Code.Validation));

                var n = stock.Moves.Count;

                if (cmd.BaseVersion is { } bv)
                {
                    var raw = bv.Trim().Trim('"');
                    // A base version may arrive quoted, so surrounding quotes and whitespace are
                    // stripped; only plain ASCII digits up to the current move count are accepted,
                    // so a count can be measured against any earlier prefix of the log, including
                    // "0" for the empty start.
                    if (raw == "" || !raw.All(char.IsAsciiDigit) || !int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) || parsed > stock.Moves.Count)
                        return (cur, No(Code.Validation));
                    n = parsed;
                }

                // The appended delta brings the level at the base version up or down to the
                // counted quantity. With moves +10 and -3 before the base and a count of 5, the
                // delta is 5 - 7 = -2, while moves made after the base are kept on top of it.
                var need = counted - QtyAt(stock, itemId, n);

                // A count that matches the level appends nothing, so its id is not recorded and a
                // replay measures again against the same base.
                if (need != 0)
                    stock = stock with { Moves = stock.Moves.Append(new Move(id, itemId, need, "count")).ToList() };
                break;

            default:
                return (cur, No(Code.Unsupported));
        }

        return (Normalize(stock), Ok());
    }

    // -------------------------------- booking ---------------------------------

    /// <summary>bookingId, resourceId, from, to and status</summary>
    public sealed record Booking(string BookingId, string ResourceId, long From, long To, string Status);

    /// <summary>
    /// The state of a bookable resource kind: a list of named resources and
    /// a flat list of bookings. Hotel rooms, clinic cabinets and restaurant
    /// tables all fit this shape.
    /// </summary>
    public sealed record Schedule
    {
        public Schedule(IReadOnlyList<string>? resources = null, IReadOnlyList<Booking>? bookings = null)
        {
            Resources = resources ?? Array.Empty<string>();
            Bookings = bookings ?? Array.Empty<Booking>();
        }

        public IReadOnlyList<string> Resources { get; init; }
        public IReadOnlyList<Booking> Bookings { get; init; }

        // Record equality would compare the lists by reference; compare
        // contents, not identity.
        public bool Equals(Schedule? other) =>
            other is not null && Resources.SequenceEqual(other.Resources) && Bookings.SequenceEqual(other.Bookings);

        public override int GetHashCode() => HashCode.Combine(Resources.Count, Bookings.Count);
    }

    public static Schedule Normalize(Schedule s) => s with
    {
        Resources = s.Resources.OrderBy(r => r, StringComparer.Ordinal).ToList(),
        Bookings = s.Bookings.OrderBy(b => b.BookingId, StringComparer.Ordinal).ToList(),
    };

    /// <summary>
    /// The confirmed bookings on one resource whose time intervals
    /// intersect [from,to) — a conflict is always on a concrete resource.
    /// </summary>
    public static IReadOnlyList<Booking> Overlapping(Schedule s, string resourceId, long from, long to) =>
        s.Bookings.Where(b => b.ResourceId == resourceId && b.Status == "confirmed" && b.From < to && from < b.To)
            .OrderBy(b => b.From).ThenBy(b => b.BookingId, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Every presented alternative: the other resources free at those
    /// times, the busy resource's next free slot of the same length, and,
    /// always, a waitlist entry. Pure over the schedule so every device
    /// computes the same menu.
    /// </summary>
    public static IReadOnlyList<Option> Alternatives(Schedule s, string resourceId, long from, long to)
    {
        var options = new List<Option>();

        // Resources are walked in ordinal order, so every device lists the same options in the
        // same order.
        foreach (var r in s.Resources.OrderBy(x => x, StringComparer.Ordinal))
        {
            if (r != resourceId && Overlapping(s, r, from, to).Count == 0)
                options.Add(new Option("resource", r, from, to));
        }

        var len = to - from;
        var start = from;

        // The search is capped at 1000 steps so a long run of back-to-back bookings cannot hang
        // it; when the cap is hit no slot option is offered.
        for (var guard = 0; guard < 1000; guard++)
        {
            var gaps = Overlapping(s, resourceId, start, start + len);
            if (gaps.Count == 0) { options.Add(new Option("slot", resourceId, start, start + len)); break; }

            // The candidate start jumps past the latest end among the bookings it hit. With
            // [10,20) and [20,30) booked and a length of 5 asked from 12, the first pass moves to
            // 20, the next to 30, and [30,35) is offered.
            foreach (var b in gaps)
                if (b.To > start) start = b.To;
        }

        // Always the final entry.
        options.Add(new Option("waitlist"));

        return options;
    }

    /// <summary>
    /// Folds one booking command (booking.*, appointment.create,
    /// room.assign, slot.reserve) into the schedule. An exact repeat of an
    /// already-applied booking is a silent no-op; a different booking on an
    /// occupied interval is the conflict outcome, carrying its options.
    /// </summary>
    public static (Schedule? Next, Outcome Out) ApplyBooking(Schedule? cur, Command cmd)
    {
        var p = cmd.Payload;
        var id = Str(p, "bookingId");

        if (id == "") return (cur, No(Code.Validation));
        if (!BookingCommandTypes.Contains(cmd.Type)) return (cur, No(Code.Unsupported));

        var s = cur ?? new Schedule();
        var idx = s.Bookings.ToList().FindIndex(b => b.BookingId == id);

        if (cmd.Type == "booking.cancel")
        {
            if (idx < 0) return (cur, No(Code.NotFound));

            var bookings = s.Bookings.ToList();
            // Cancelling keeps the booking as a record with a new status; since overlap only
            // counts confirmed bookings, its interval becomes free again.
            bookings[idx] = bookings[idx] with { Status = "cancelled" };

            return (Normalize(s with { Bookings = bookings }), Ok());
        }

        var resourceId = Str(p, "resourceId");
        var from = Int(p, "from") ?? 0;
        var to = Int(p, "to") ?? 0;
        // Missing times default to zero, so a booking without from and to fails the from < to
        // check.
        if (resourceId == "" || from >= to)
            return (cur, No(Code.Validation));

        // An empty resource list puts no limit on resource ids; once resources are listed, an
        // unlisted id is not found.
        if (s.Resources.Count > 0 && !s.Resources.Contains(resourceId))
            return (cur, No(Code.NotFound));

        if (idx >= 0)
        {
            // Same booking already there (replay / duplicate op): a silent no-op.
            var same = s.Bookings[idx];
            // An id already on the schedule is accepted only as an exact repeat of a confirmed
            // booking; the same id with other details, or a cancelled one, is rejected rather than
            // rebooked.
            return same.Status == "confirmed" && same.ResourceId == resourceId && same.From == from && same.To == to
                ? (Normalize(s), Ok())
                : (cur, No(Code.Validation));
        }

        var conflicts = Overlapping(s, resourceId, from, to);

        if (conflicts.Count > 0)
            return (cur, new Outcome(Conflict, Code.ResourceTaken, Holder: conflicts[0].BookingId, Options: Alternatives(s, resourceId, from, to)));

        var next = s with { Bookings = s.Bookings.Append(new Booking(id, resourceId, from, to, "confirmed")).ToList() };

        return (Normalize(next), Ok());
    }

    // ------------------------------- rebase loop ---------------------------------

    /// <summary>
    /// The merge seam every resource shares: anchor at the last canonical
    /// snapshot, fold every pending command in order, and return the
    /// projection plus one Outcome apiece. Generic over the resource model —
    /// an Order fold and a Stock fold return the same (projection, outcomes)
    /// shape through different apply functions.
    /// </summary>
    public static (C Projection, IReadOnlyList<Outcome> Outcomes) Rebase<C>(C canon,
        IEnumerable<Command> pending, Func<C, Command, (C Cur, Outcome Out)> apply)
    {
        var cur = canon;
        var outcomes = new List<Outcome>();

        foreach (var cmd in pending)
        {
            // Each command sees the state left by the one before it, so the order of the pending
            // list decides the outcome.
            var (next, o) = apply(cur, cmd);
            cur = next;
            outcomes.Add(o);
        }

        return (cur, outcomes);
    }
}
