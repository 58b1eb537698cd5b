using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Service.Training;

/// Training mode — a second, fictional world layered over a real till. Every escape
/// hatch that could reach real money or real fiscal state is switched off while it
/// runs; the rest behaves exactly as it does in production, and every sale made is
/// fictional and thrown away on off.
///
/// The rules are pure so they unit test without the UI, the till, or the disk. The
/// impure halves — the event, the toggle command, the gate reason in PosWriteGate, the
/// per-location file — live next to them.
///
/// Decisions already taken, so the implementation cannot wander from them:
///  · Off→on is guarded: not mid-payment, not with a bound order, and only from an
///    empty ticket.
///  · On→off never keeps anything.
///  · An Amount over total is fine; only the over part is fictional change.
/// </summary>
public static class PosTrainingRules
{
    /// Drawer risk type — "miért zárkózott be: tanítás / újraindítás / hibaelhárítás".
    public const string RiskType = "training_mode";

    /// Write-gate reason that fails shut while training runs, everywhere.
    public const string GateReason = "training";

    /// Newest fictional sales kept on the device. A week of training must fit easily.
    public const int SalesKeep = 200;

    // ---- the blob in pos_setting ------------------------------------------------

    /// Null on anything that is not, unambiguously, "training is active". Only `on:true`
    /// with a `since` is honoured: a blob that was corrupted to `on:false` must read as
    /// off, and one without a start time cannot be reported — and never resumed.
    /// Unknown keys are tolerated; Serialize does not write them back.
    public static PosTrainingState Parse(string raw)
    {
        // Empty or whitespace-only input reads as off, not as a parse error.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        JsonNode node;
        // Malformed JSON reads as off rather than throwing; only JsonException is caught.
        try { node = JsonNode.Parse(raw); }
        catch (JsonException) { return null; }
        if (node is not JsonObject o) return null;

        // A missing "on", a non-boolean one (such as the string "true"), or false all read as off.
        if (o["on"] is not JsonValue onV || !onV.TryGetValue(out bool on) || !on) return null;

        string since = Str(o["since"]);
        if (since is null) return null;

        var sales = new List<PosTrainingSale>();
        if (o["sales"] is JsonArray arr)
            foreach (JsonNode item in arr)
            {
                // Bad sale entries are skipped one at a time, so one broken record does not switch
                // training off.
                if (item is not JsonObject so) continue;
                string at = Str(so["at"]);
                if (at is null) continue;
                string method = Str(so["method"]);
                if (method is null) continue;
                // NaN and infinities are dropped here because they would poison the cent sum in
                // Summary.
                if (so["total"] is not JsonValue tv || !tv.TryGetValue(out double total) || !double.IsFinite(total)) continue;
                // The line count is optional: missing, non-numeric or non-finite becomes 0, and a
                // fractional 2.9 truncates to 2.
                int lines = so["lines"] is JsonValue lv && lv.TryGetValue(out double d) && double.IsFinite(d) ? (int)d : 0;
                sales.Add(new PosTrainingSale(at, total, method, lines));
            }

        PosTrainingBy by = null;
        if (o["by"] is JsonObject bo)
        {
            string sub = Str(bo["sub"]), name = Str(bo["name"]);
            // A by with neither field becomes null, which matches what Serialize writes back.
            if (sub is not null || name is not null) by = new PosTrainingBy(sub, name);
        }

        // A hand-grown blob is trimmed to the newest SalesKeep, the same cap AddSale applies.
        return new PosTrainingState(since, by, KeepNewest(sales, SalesKeep));
    }

    // Insertion order on/since/by?/sales, by only when it carries a sub or a name,
    // each sale at/total/method/lines.
    public static string Serialize(PosTrainingState s)
    {
        // "on" is always true here. An off state is never serialized; Save deletes the file
        // instead.
        var o = new JsonObject { ["on"] = true, ["since"] = s.Since };
        if (s.By is { } by && (by.Sub is not null || by.Name is not null))
        {
            var b = new JsonObject();
            if (by.Sub is not null) b["sub"] = by.Sub;
            if (by.Name is not null) b["name"] = by.Name;
            o["by"] = b;
        }
        var a = new JsonArray();
        foreach (var x in s.Sales)
            a.Add(new JsonObject { ["at"] = x.At, ["total"] = x.Total, ["method"] = x.Method, ["lines"] = x.Lines });
        o["sales"] = a;
        return o.ToJsonString();
    }

    /// Appends the sale and, while over keep, drops the oldest.
    public static PosTrainingState AddSale(PosTrainingState s, PosTrainingSale sale) =>
        s with { Sales = KeepNewest([.. s.Sales, sale], SalesKeep) };

    public static PosTrainingSummary Summary(PosTrainingState s)
    {
        if (s is null) return new PosTrainingSummary(0, 0);
        long cents = 0;
        // Summed in whole cents, so 0.1 + 0.2 gives 30 cents rather than a float tail. A total of
        // 1.5 becomes 150.
        foreach (var x in s.Sales) cents += (long)Math.Round(x.Total * 100, MidpointRounding.AwayFromZero);
        return new PosTrainingSummary(s.Sales.Count, cents / 100.0);
    }

    // ---- off → on ---------------------------------------------------------------

    /// Off→on is a deliberate act with its own honest answer per blocker. On→off —
    /// turning off mid-payment — is never blocked: a workspace must always be exitable.
    public static PosTrainingBlocker Blocker(bool paying, bool savedOrder, bool hasLines) =>
        paying ? PosTrainingBlocker.BusyPayment
        : savedOrder ? PosTrainingBlocker.BusyOrder
        : hasLines ? PosTrainingBlocker.BusyTicket
        : PosTrainingBlocker.None;

    // ---- the fictional sale -----------------------------------------------------

    /// Normalise a real payment into the fictional record: the total to the cent, and
    /// change only for cash.
    public static (double Total, double Change) Sale(string method, double due, double received)
    {
        double total = Math.Round(due, 2, MidpointRounding.AwayFromZero);
        // Only "cash" gets change. It never goes negative: received 10 against due 12.5 gives 0,
        // and received 20 against due 12.5 gives 7.5.
        double change = method == "cash"
            ? Math.Max(0, Math.Round(received - due, 2, MidpointRounding.AwayFromZero)) : 0.0;
        return (total, change);
    }

    /// <summary>
    /// Carries only the count; the total is not part of this detail.
    /// </summary>
    public static string OffDetail(PosTrainingSummary s) => "off · " + s.Count.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// None, and any value not listed, gives an empty string.
    /// </summary>
    public static string BlockerText(PosTrainingTexts t, PosTrainingBlocker b) => b switch
    {
        PosTrainingBlocker.BusyTicket => t.BusyTicket,
        PosTrainingBlocker.BusyOrder => t.BusyOrder,
        PosTrainingBlocker.BusyPayment => t.BusyPayment,
        _ => ""
    };

    /// <summary>
    /// Every occurrence of each placeholder is replaced, ordinally. Formatting the total is left to
    /// the caller's money function.
    /// </summary>
    public static string FillSales(string template, PosTrainingSummary s, Func<double, string> money) =>
        template.Replace("{n}", s.Count.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
                .Replace("{total}", money(s.Total), StringComparison.Ordinal);

    // ---- internal ---------------------------------------------------------------

    private static List<PosTrainingSale> KeepNewest(List<PosTrainingSale> all, int keep) =>
        all.Count <= keep ? all : all.GetRange(all.Count - keep, keep);

    /// _str: a non-empty JSON string, else null. A blob reads like device-local state — a
    /// hand-edited one with a number or "" where a name belongs is not a crash.
    private static string Str(JsonNode n) =>
        n is JsonValue v && v.TryGetValue(out string s) && s.Length > 0 ? s : null;
}

/// Why training mode cannot be switched on right now; None when it can.
public enum PosTrainingBlocker { None, BusyTicket, BusyOrder, BusyPayment }
