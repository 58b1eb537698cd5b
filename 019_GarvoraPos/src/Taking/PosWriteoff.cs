using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Orders.Bill;
using Garvora.Orders.Data;
using Garvora.Orders.Taking;
using Garvora.Pos.Money;
using RolePermissions = Garvora.Pos.Permissions.RolePermissions;

namespace Garvora.Pos.Taking;

/// Labels for the writeoff ticket blank, supplied by the caller.
public sealed record PosWriteoffBlankLabels(
    string Title, string Reason, string Employee, string ApprovedBy, string Note, string NotFiscal);

/// POS waste/giveaway/staff-meal-from-stock: a non-tax writeoff of the in-memory ticket's items.
/// Pure pieces — eligibility, the request body, the ticket blank and the reply mapping.
public static class PosWriteoff
{
    public const string Route = "/admin/inventory/pos-writeoff";

    /// Line cap; lines past it are dropped before the request is built.
    public const int MaxItems = 100;

    /// <summary>
    /// Reason codes are sent to the server as they stand; this default is one of the codes listed
    /// in Reasons.
    /// </summary>
    public const string DefaultReason = "waste";
    /// <summary>
    /// The alphabet has 32 characters, so the id suffix gives 32^8 combinations per day.
    /// </summary>
    private const string IdAlphabet = "abcdefghijkmnpqrstuvwxyz23456789";

    private static bool Cancelled(TicketLine l) =>
        l.WorkflowStatus is "cancelled" or "rejected";

    /// <summary>
    /// A line qualifies only with a non-blank item id, a workflow status other than cancelled or
    /// rejected, and a quantity above zero.
    /// </summary>
    public static bool Eligible(TicketLine l) => !string.IsNullOrWhiteSpace(l.ItemId) && !Cancelled(l) && l.Quantity > 0;

    /// Ticket lines → per-dish writeoff items, eligible lines only, capped at MaxItems.
    public static IReadOnlyList<PosWriteoffItem> Items(IEnumerable<TicketLine> lines) => [..
        (from l in lines where Eligible(l) select new PosWriteoffItem
        {
            // Only eligible lines reach here, so ItemId is never blank and Quantity is always
            // positive; a blank VariantId is sent as absent rather than as an empty string.
            ItemId = l.ItemId, ItemName = l.Name, Quantity = l.Quantity,
            VariantId = string.IsNullOrWhiteSpace(l.VariantId) ? null : l.VariantId,
            Variants = l.Variants, Addons = l.Addons,
            Modifiers = l.Modifiers.Where(kv => kv.Value.Count > 0)
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal),
            ComboSelections = l.ComboSelections, OptionsText = l.OptionsText(),
        }).Take(MaxItems)];

    /// Why "Record write-off" is off in this sale state; null = enabled.
    /// An open order always blocks; without one there must be something to write off.
    public static PosWriteoffBlock? Block(bool hasOrder, IEnumerable<TicketLine> lines) =>
        hasOrder ? PosWriteoffBlock.Order : Items(lines).Count == 0 ? PosWriteoffBlock.Empty : null;

    /// True when the cashier's role is known and can't void, so the writeoff needs an approver.
    public static bool NeedsApproval(RolePermissions perms) => perms is not null && !perms.CanVoid;

    /// `wo-` + YYYYMMDD (UTC clock) + `-` + 8 chars from the id alphabet.
    /// `now`/`rnd` are test seams; production uses the UTC clock and a shared Random.
    public static string NewId(DateTimeOffset? now = null, Func<int>? rnd = null)
    {
        // The date part always comes from the UTC calendar day, so a writeoff made late in the
        // evening local time can carry the next day's stamp.
        var stamp = (now ?? DateTimeOffset.UtcNow).UtcDateTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        // Each of the 8 picks is reduced with ((r % n) + n) % n, so a negative or out-of-range
        // value from a test seam still lands in 0..31; e.g. r = -1 gives ((-1 % 32) + 32) % 32 =
        // 31, the last alphabet char.
        var suffix = new string(Enumerable.Range(0, 8)
            .Select(_ => IdAlphabet[((rnd ?? (() => Random.Shared.Next(IdAlphabet.Length)))() % IdAlphabet.Length
                                     + IdAlphabet.Length) % IdAlphabet.Length]).ToArray());
        return "wo-" + stamp + "-" + suffix;
    }

    /// Short invariant qty text (up to ten decimals, no trailing zeros).
    public static string Qty(double q) => q.ToString("0.##########", CultureInfo.InvariantCulture);

    /// Comma-separated "Name × qty" summary.
    public static string Summary(IEnumerable<PosWriteoffItem> items) =>
        string.Join(", ", items.Select(i => i.ItemName + " × " + Qty(i.Quantity)));

    public static JsonObject RequestBody(
        string ownerId, string domain, string id, IEnumerable<PosWriteoffItem> items,
        PosWriteoffDraft draft, string? operatorTicket = null, string? operatorName = null,
        string? approvalTicket = null, string? approvedByName = null)
    {
        var o = new JsonObject
        {
            ["userId"] = ownerId, ["domain"] = domain.ToUpperInvariant(), ["id"] = id,
            ["items"] = new JsonArray(items.Select(ItemJson).ToArray()),
            ["reason"] = draft.Reason,
        };
        // An all-whitespace note is left out of the body altogether, not sent as an empty string.
        var note = draft.Note.Trim();
        if (note.Length > 0) o["note"] = note;
        // The operator name is sent only together with an operator ticket; a name with no ticket
        // is dropped. The same applies to the approver below.
        if (!string.IsNullOrWhiteSpace(operatorTicket))
        {
            o["operatorTicket"] = operatorTicket;
            if (!string.IsNullOrWhiteSpace(operatorName)) o["operatorName"] = operatorName;
        }
        if (!string.IsNullOrWhiteSpace(approvalTicket))
        {
            o["approvalTicket"] = approvalTicket;
            if (!string.IsNullOrWhiteSpace(approvedByName)) o["approvedByName"] = approvedByName;
        }
        return o;
    }

    /// One writeoff line: item, quantity and any variant, variants, addons, modifiers and combo picks.
    private static JsonNode ItemJson(PosWriteoffItem it)
    {
        var n = new JsonObject { ["itemId"] = it.ItemId, ["itemName"] = it.ItemName, ["quantity"] = it.Quantity };
        if (it.VariantId is not null) n["variantId"] = it.VariantId;
        if (it.Variants.Count > 0)
        {
            var v = new JsonObject();
            foreach (var (g, on) in it.Variants) v[g] = on;
            n["variants"] = v;
        }
        // Empty collections are omitted from the item JSON rather than sent as empty arrays or
        // objects.
        if (it.Addons.Count > 0) n["addons"] = new JsonArray(it.Addons.Select(a => (JsonNode)a).ToArray());
        if (it.Modifiers.Count > 0)
        {
            var mods = new JsonObject();
            foreach (var (g, opts) in it.Modifiers)
                mods[g] = new JsonArray(opts.Select(o => (JsonNode)o).ToArray());
            n["modifiers"] = mods;
        }
        if (it.ComboSelections.Count > 0)
            n["comboSelections"] = new JsonArray(it.ComboSelections.Select(c =>
            {
                var s = new JsonObject { ["slotId"] = c.SlotId, ["itemId"] = c.ItemId };
                // Name and priceDelta are written only when present; slotId and itemId are always
                // written.
                if (c.Name is not null) s["name"] = c.Name;
                if (c.PriceDelta is { } d) s["priceDelta"] = d;
                return (JsonNode)s;
            }).ToArray());
        return n;
    }

    /// Slip-style ticket blank (42 columns by default): the location header when given, title + id,
    /// one line per dish (" (options)"-decorated name left, "× qty" right), then reason/employee/
    /// approved-by/note and the centred date + not-fiscal caption. `dateText` is the caller's date.
    public static PrintDocument Blank(
        string locationName, string id, IEnumerable<PosWriteoffItem> items, string reasonLabel,
        PosWriteoffBlankLabels labels, string dateText, string? note = null, string? employee = null,
        string? approvedBy = null, int width = 42)
    {
        var o = new List<PrintLine>();
        if (!string.IsNullOrWhiteSpace(locationName))
            o.Add(new PrintLine(Text: locationName, Align: "center", Bold: true, Size: 2));
        o.Add(new PrintLine(Text: labels.Title + "\n" + id, Align: "center"));
        o.Add(new PrintLine("rule"));
        foreach (var it in items)
        {
            // Options text is appended in parentheses only when it is non-blank, keeping plain
            // dishes undecorated.
            var name = string.IsNullOrWhiteSpace(it.OptionsText) ? it.ItemName : it.ItemName + " (" + it.OptionsText + ")";
            o.Add(new PrintLine("cols", Left: name, Right: "× " + Qty(it.Quantity)));
        }
        o.Add(new PrintLine("rule"));
        o.Add(new PrintLine("cols", Bold: true, Left: labels.Reason, Right: reasonLabel));
        if (!string.IsNullOrWhiteSpace(employee)) o.Add(new PrintLine("cols", Left: labels.Employee, Right: employee));
        if (!string.IsNullOrWhiteSpace(approvedBy)) o.Add(new PrintLine("cols", Left: labels.ApprovedBy, Right: approvedBy));
        var trimmedNote = note?.Trim();
        // The note is trimmed first, so a whitespace-only note prints no line.
        if (trimmedNote is { Length: > 0 }) o.Add(new PrintLine("cols", Left: labels.Note, Right: trimmedNote));
        o.Add(new PrintLine("rule"));
        // Blank date text or a blank not-fiscal label is skipped, so the caption never starts or
        // ends with an empty line.
        o.Add(new PrintLine(Text: string.Join("\n", new[] { dateText, labels.NotFiscal }.Where(s => !string.IsNullOrWhiteSpace(s))), Align: "center"));
        return new PrintDocument(width, o);
    }

    /// Op id for the blank print, prefixed so it stays apart from other print ids.
    public static string BlankOpId(string id) => "poswo_" + id;

    /// {ok,queued,id,docId} → Queued; anything else (failure leg, stray 200 shape, null body) →
    /// Failed(null).
    public static PosWriteoffOutcome Parse(JsonObject? o)
    {
        // A null body maps to Failed with no error word, the same as a malformed reply.
        if (o is null) return new PosWriteoffOutcome.Failed(null);
        // The ok flag is matched against its text "true", and a reply missing id or docId counts
        // as a failure even when ok is true.
        var ok = MoneyApi.Content(o["ok"]) == "true"; var id = MoneyApi.Content(o["id"]); var doc = MoneyApi.Content(o["docId"]);
        return ok && id is not null && doc is not null ? new PosWriteoffOutcome.Queued(id, doc) : new PosWriteoffOutcome.Failed(null);
    }

    /// Refusal from a rejected post. 403 — the HTTP status or the JSON error word "forbidden" — is
    /// Forbidden; everything else is Failed with Body["error"], or "network" for status 0 with no word.
    public static PosWriteoffOutcome RefusalOf(int status, JsonObject? body)
    {
        var word = body is null ? null : MoneyApi.Content(body["error"]);
        // Forbidden wins over any other status, so a 500 whose error word is "forbidden" is still
        // reported as Forbidden.
        return status == 403 || word == "forbidden" ? new PosWriteoffOutcome.Forbidden()
             : new PosWriteoffOutcome.Failed(status == 0 && word is null ? "network" : word);
    }

    /// <summary>
    /// Reason codes offered to the cashier; DefaultReason must stay in this list.
    /// </summary>
    public static IReadOnlyList<string> Reasons { get; } =
        ["spoilage", "waste", "breakage", "staff_meal", "tasting", "shortage", "other"];
}

/// POS HTTP for pos-writeoff: posts the body and maps the reply or refusal to an outcome.
public sealed class PosWriteoffClient(MoneyPost post)
{
    private readonly MoneyPost _post = post;

    public async Task<PosWriteoffOutcome> SubmitAsync(JsonObject body, CancellationToken ct = default)
    {
        // Only StaffApiException and HttpRequestException are turned into outcomes; cancellation
        // and any other exception propagate to the caller.
        try { return PosWriteoff.Parse(await _post(PosWriteoff.Route, body, ct).ConfigureAwait(false)); }
        catch (StaffApiException x) { return PosWriteoff.RefusalOf(x.Status, x.Body); }
        catch (HttpRequestException) { return new PosWriteoffOutcome.Failed("network"); }
    }
}
