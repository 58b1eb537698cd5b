using System.Text.Json.Nodes;
namespace Garvora.Pos.Hotel;

/// <summary>The Pos-side counter folio for one room session — a small generic
/// ledger mirrored from Core. <c>NoPost</c> rooms keep charges on the folio only.</summary>
public sealed record PosFolio(
    string Id, string LocationId, string Status, string Currency,
    IReadOnlyList<PosFolioLine> Charges, IReadOnlyList<PosFolioLine> Payments,
    string? Label = null, string? RoomId = null, string? OpenedAt = null,
    bool NoPost = false, double? ChargeLimitMinor = null, PosFolioRejection? LastRejection = null,
    // Pre-auth holds. Null on a cash-only counter folio.
    IReadOnlyList<PosFolioHold>? Holds = null,
    // The Garvora booking this folio settles (null on a non-property counter folio).
    string? ReservationId = null,
    // Group-folio master id the charges + hold are routed to (null = own folio).
    string? MasterFolioId = null,
    // Non-null when the linked booking is checked out but its outlet tab is still unpaid.
    string? SettleBlockedAt = null)
{
    public const string Open = "open";
    /// <summary>The <c>Holds</c> list, defaulting a null (counter folio) to an empty list so
    /// the pre-auth strip needs no null checks.</summary>
    public IReadOnlyList<PosFolioHold> HoldList => Holds ?? Array.Empty<PosFolioHold>();

    public static PosFolio? FromJson(JsonNode? n, string locationId)
    {
        if (n is not JsonObject o) return null;
        var id = FolioJson.Str(o, "id"); if (id is null) return null;
        PosFolioRejection? rej = null;
        // A rejection is kept only when it has a code; a missing at or op becomes an empty string.
        if (o["lastRejection"] is JsonObject lr && FolioJson.Str(lr, "code") is { } code)
            rej = new PosFolioRejection(FolioJson.Str(lr, "at") ?? "", FolioJson.Str(lr, "op") ?? "",
                code, FolioJson.Str(lr, "chargeId"));
        var limit = FolioJson.Num(o, "chargeLimitMinor");
        return new PosFolio(
            Id: id,
            LocationId: FolioJson.Str(o, "locationId") ?? locationId,
            Status: FolioJson.Str(o, "status") ?? "",
            Currency: FolioJson.Str(o, "currency") ?? "",
            Charges: ParseLines(o["charges"]),
            Payments: ParseLines(o["payments"]),
            Label: FolioJson.Str(o, "label"),
            RoomId: FolioJson.Str(o, "roomId"),
            OpenedAt: FolioJson.Str(o, "openedAt"),
            NoPost: o["noPost"] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.True,
            ChargeLimitMinor: double.IsNaN(limit) ? null : limit,
            LastRejection: rej,
            Holds: o["holds"] is JsonArray holds ? holds.Select(PosFolioHold.FromJson).OfType<PosFolioHold>().ToList() : null,
            ReservationId: FolioJson.Str(o, "reservationId"),
            MasterFolioId: FolioJson.Str(o, "masterFolioId"),
            SettleBlockedAt: o["settleBlocked"] is JsonObject sb ? FolioJson.Str(sb, "at") : null);
    }

    internal static List<PosFolioLine> ParseLines(JsonNode? n)
    {
        // Never returns null; non-object entries are skipped and a line without id gets an empty
        // id.
        if (n is not JsonArray arr) return new List<PosFolioLine>();
        return arr.OfType<JsonObject>()
            .Select(x => new PosFolioLine(FolioJson.Str(x, "id") ?? "", FolioJson.Num(x, "amount")))
            .ToList();
    }
}
