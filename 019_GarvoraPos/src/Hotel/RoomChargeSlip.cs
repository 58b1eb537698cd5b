using System.Text.RegularExpressions;
using Garvora.Pos.Money.Paper;

namespace Garvora.Pos.Hotel;

/// <summary>
/// Data-driven PRINT-DOC <c>hotel.room-charge</c> · the hotel room-charge slip: the cashier prints
/// it and the guest signs that the order is charged to the room. Pure CONTENT: labels, formatting,
/// the per-document option selection and the <see cref="PaperInput"/> for the shared renderer.
/// </summary>
public static partial class RoomChargeSlipPaper
{
    public const string Kind = "hotel.room-charge";

    // The event that triggers the automatic print: order.paid = the cashier closes the bill.
    public const string PaidEvent = "order.paid";

    public static IReadOnlyDictionary<string, string> Labels(string lang)
    {
        // Exact key first, then the lowercased language subtag, then English.
        var l = string.IsNullOrEmpty(lang) ? "en" : lang;
        return RoomChargeSlipTexts.Paper.TryGetValue(l, out var sets)
            ? sets
            // "hu-HU" style: take the language subtag; absent → English (never "" on the chit).
            : (RoomChargeSlipTexts.Paper.TryGetValue(l.Split('-', '_')[0].ToLowerInvariant(), out var sub)
                ? sub : RoomChargeSlipTexts.Paper["en"]);
    }

    // The guest-facing room/signature labels: ITS OWN set, looked up by the language subtag
    // (English fallback).
    public static IReadOnlyDictionary<string, string> Bill(string lang)
    {
        // Lowercased before the split, with no exact-key step, so "DE-at" gives "de". Null or
        // blank input gives English.
        var l = (lang ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
        return l.Length > 0 && RoomChargeSlipTexts.Bill.TryGetValue(l, out var b) ? b : RoomChargeSlipTexts.Bill["en"];
    }

    /// Money in the bill's own currency, rounded half-up to the currency's minor units (2 when no
    /// currency is given). Quantities deliberately do NOT use this — they go through QtyText.
    public static string Money(double n, string currency)
    {
        // With no currency the trailing space is trimmed, giving "2.35". With one it gives "2.35
        // EUR".
        var d = string.IsNullOrEmpty(currency) ? 2 : FolioMoney.MinorUnits(currency);
        var p = Math.Pow(10, d);
        // Half-up means toward positive infinity, so 2.345 at 2 places gives floor(234.5 + 0.5) /
        // 100 = 2.35, but -2.345 gives floor(-234.5 + 0.5) / 100 = -2.34. NaN and infinities print
        // as zero.
        var r = Math.Floor((double.IsFinite(n) ? n : 0) * p + 0.5) / p;
        // Turns -0 into 0 so a zero amount never prints "-0.00".
        if (r == 0) r = 0; // -0 → 0 (chit honesty)
        return (r.ToString("F" + d, System.Globalization.CultureInfo.InvariantCulture) + " " + currency).Trim();
    }

    // ----- data formatting (shared by the print button and the auto-print queue) -----

    // The store's time zone; null/blank = Local.
    private static TimeZoneInfo Zone(string? tz)
    {
        try { return string.IsNullOrWhiteSpace(tz) ? TimeZoneInfo.Local : TimeZoneInfo.FindSystemTimeZoneById(tz); }
        // An unknown or malformed zone id falls back to Local.
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { return TimeZoneInfo.Local; }
    }

    public static string DateText(string? iso, string? timeZone)
    {
        // Blank or unparseable input prints no time, which lets ToInput drop it from its rows.
        if (string.IsNullOrWhiteSpace(iso) ||
            !DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var at)) return "";
        return DateText(at, timeZone);
    }

    public static string DateText(DateTimeOffset at, string? timeZone)
    {
        // FIELDS CLOSED (like Money): exactly dd.MM.yyyy HH:mm in the STORE time, invariant culture
        // so the thread culture never changes the separators.
        return TimeZoneInfo.ConvertTime(at, Zone(timeZone))
            .ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Qty on the PAPER line ("1 x coffee"): rounded to 3 decimals and printed through
    /// <see cref="PaperNum.Js"/>, so 1.5 never prints "1.50".
    /// </summary>
    public static string QtyText(double q) => PaperNum.Js(Math.Floor((double.IsFinite(q) ? q : 0) * 1000 + 0.5) / 1000);

    /// <summary>
    /// The per-document OPTION selection · the SEALED applied body per block wins; otherwise the
    /// catalog default for the block.
    /// </summary>
    public static RoomChargeSlipBlocks Blocks(Garvora.Orders.Bill.PrintDocApplied ap)
    {
        // Without a catalog definition or a block with that id, guest name and stub default off
        // and items on.
        var def = Garvora.Pos.Print.PosPrintDocCatalog.Current.Def(Kind);
        return new RoomChargeSlipBlocks(
            ap.Block("guestName", def?.Blocks.FirstOrDefault(x => x.Id == "guestName")?.Default ?? false),
            ap.Block("items", def?.Blocks.FirstOrDefault(x => x.Id == "items")?.Default ?? true),
            ap.Block("stub", def?.Blocks.FirstOrDefault(x => x.Id == "stub")?.Default ?? false));
    }

    // THE CLOSED LANGUAGE SET: the Paper keys.
    public static IReadOnlyList<string> PaperLangs
    {
        get { var l = new List<string>(); l.AddRange(RoomChargeSlipTexts.Paper.Keys); return l.AsReadOnly(); }
    }

    // Shared DATA-driven resolution: first candidate that is a KEY (exact, then language subtag)
    // else "en".
    private static string PickLang(params string[] cands)
    {
        foreach (var c0 in cands)
        {
            var c = (c0 ?? "").Trim();
            if (c.Length == 0) continue;
            // Exact match is ordinal and case-sensitive, so "EN" misses here and is caught by the
            // lowercased subtag.
            if (RoomChargeSlipTexts.Paper.ContainsKey(c)) return c;
            var sub = c.Split('-', '_')[0].ToLowerInvariant();
            if (RoomChargeSlipTexts.Paper.ContainsKey(sub)) return sub;
        }
        // Reached when every candidate is blank or matches no key.
        return "en";
    }

    // The H: LANG CHAIN: the SEALED selection first ("location"/"ui" name those sources), then
    // location → device UI; without a selection: guest → location → device UI.
    public static string PaperLang(Garvora.Orders.Bill.PrintDocApplied? ap, string? guest, string? location, string? ui)
    {
        // "location" and "ui" redirect to those sources, and any other value is taken as a
        // language code. The guest language is never consulted once a selection exists. If the
        // selected code is no Paper key, location and then UI are tried, e.g. sel "ui" with ui
        // "ka-GE" gives "ka".
        var sel = ap?.LangPrimary;
        return sel is null
            ? PickLang(guest ?? "", location ?? "", ui ?? "")
            : PickLang(sel == "location" ? (location ?? "") : sel == "ui" ? (ui ?? "") : sel,
                location ?? "", ui ?? "");
    }

    /// <summary>
    /// Auto print on the paid event when the document is enabled and the sealed body turns it on.
    /// </summary>
    public static bool AutoOn(Garvora.Orders.Bill.PrintDocApplied ap) => ap.Enabled && ap.AutoOn(PaidEvent);

    [GeneratedRegex(@"[^A-Za-z0-9_.:-]")]
    private static partial Regex OpIdJunk();

    /// <summary>
    /// The auto-print identity = kind : event : event id : device, field values sanitised to
    /// [A-Za-z0-9_.:-] with an 80 cap. <paramref name="deviceId"/> = the committing computer;
    /// blank → <paramref name="fallbackDevice"/>.
    /// </summary>
    public static string AutoOpId(string kind, string evt, string eventId, string deviceId, string fallbackDevice = "pc")
    {
        // The 80-character cap applies after junk removal, so a long id keeps its first 80 allowed
        // characters.
        static string Clean(string s) { var c = OpIdJunk().Replace(s, ""); return c.Length <= 80 ? c : c[..80]; }
        // Only the event id and device are cleaned and capped. kind and evt go in as given. The
        // device is checked for blankness before cleaning.
        return string.Join(":", new[] { kind, evt, Clean(eventId ?? ""), Clean(string.IsNullOrEmpty(deviceId) ? fallbackDevice : deviceId) });
    }

    /// <summary>
    /// <see cref="RoomChargeSlipData"/> → the shared full-column <see cref="PaperInput"/>:
    /// title · room + guest name · order + clock · items ("1 x coffee") · amount · consent
    /// block + guest signature line · optional stub under a cut line.
    /// </summary>
    public static PaperInput ToInput(RoomChargeSlipData d)
    {
        var L = Labels(d.Lang);
        // Bill covers more languages than Paper, so a "de" slip prints German room and signature
        // rows beside English Paper labels.
        var B = Bill(d.Lang);   // the guest-facing room/signature rows · ITS OWN set (see Bill())
        var o = d.Blocks;
        var room = (d.RoomLabel ?? "").Trim();
        // Room text is capped at 40 characters. With no room the row is still the bare room label,
        // so the meta row always has at least that.
        var roomLine = (B["room"] + " " + (room.Length > 40 ? room[..40] : room)).Trim();
        var ts = DateText(d.At, d.TimeZone);
        var order = !string.IsNullOrEmpty(d.OrderNumber) ? PaperNum.Fill(L["order"], ("n", d.OrderNumber)) : "";
        var sub = new List<string> { L["roomChargeTitle"] };
        var name = (d.GuestName ?? "").Trim();
        // The guest name is shown only when its block is on and the name is non-blank, capped at
        // 60, e.g. "Room 111 · John".
        var meta = string.Join(" · ", new[] { roomLine, o.GuestName && name.Length > 0 ? (name.Length > 60 ? name[..60] : name) : null }.Where(x => x is { Length: > 0 }));
        if (meta.Length > 0) sub.Add(meta);
        // Order and time are each optional, and the row is omitted when both are empty.
        var ot = string.Join(" · ", new[] { order, ts }.Where(x => x is { Length: > 0 }));
        if (ot.Length > 0) sub.Add(ot);

        // With the items block off, or for unnamed lines, nothing is listed. The total still comes
        // from d.Amount and is never summed from the items.
        var items = o.Items
            ? d.Items.Where(x => (x.Name ?? "").Trim().Length > 0)
                .Select(x => new PaperItem(QtyText(x.Qty) + " x " + x.Name.Trim(), Money(x.Total, d.Currency))).ToList()
            : new List<PaperItem>();

        // The two empty lines leave signing space between the consent text and the signature rule.
        var foot = new List<string> { L["chargeConsent"], "", "", B["guestSign"] + ": ________________" };
        if (o.Stub)
        {
            // The stub repeats room, order and amount so the cashier keeps them after the slip is
            // torn off.
            foot.AddRange(new[] { "", L["cutHere"], L["stubTitle"],
                string.Join(" · ", new[] { roomLine, order }.Where(x => x is { Length: > 0 })),
                L["amount"] + ": " + Money(d.Amount, d.Currency) });
            if (ts.Length > 0) foot.Add(ts);   // the slip time under the tear line
        }
        // An empty hotel name gives a null title, not an empty line.
        return new PaperInput
        {
            Title = string.IsNullOrEmpty(d.HotelName) ? null : d.HotelName,
            Subtitle = string.Join("\n", sub),
            Items = items,
            Totals = new[] { new PaperTotal(L["amount"], Money(d.Amount, d.Currency), true, true) },
            Footer = string.Join("\n", foot),
        };
    }

    /// <summary>Thin forwarder: the slip with the sealed option selection applied, built through
    /// <see cref="PaperInput.Build"/>.</summary>
    public static Garvora.Orders.Bill.PrintDocument Build(RoomChargeSlipData d, Garvora.Orders.Bill.PrintDocApplied ap)
        => ToInput(d with { Blocks = Blocks(ap) }).Build(ap, true);
}

public static partial class RoomChargeSlip
{
    /// <summary>
    /// '#' is stripped only at the start, so a leading "#" left next to a room number goes but a
    /// trailing one stays.
    /// </summary>
    [GeneratedRegex(@"^[\s\-—–·:,#]+|[\s\-—–·:,]+$")]
    private static partial Regex EdgeJunk();

    [GeneratedRegex(@"\s{2,}")]
    private static partial Regex Spaces();

    /// <summary>Folio LABEL → the GUEST name · drop the room token and separator/edge junk
    /// ("Village #111, John" → "John").</summary>
    public static string GuestFromFolioLabel(string? label, string? roomLabel)
    {
        var l = (label ?? "").Trim();
        if (l.Length == 0) return "";
        var room = (roomLabel ?? "").Trim();
        // Ordinal, case-sensitive, every occurrence. The room is replaced by a space so the words
        // on either side stay apart. With "Village #111, John" this leaves " , John", and the edge
        // trim reduces it to "John".
        var g = room.Length > 0 ? l.Replace(room, " ", StringComparison.Ordinal) : l;
        return Spaces().Replace(EdgeJunk().Replace(g, ""), " ").Trim();
    }

    /// <summary>
    /// The slip data for a charge: the room token only when the folio is bound to a room, the
    /// guest name taken from the folio label.
    /// </summary>
    public static RoomChargeSlipData DataFor(RoomChargeSlipInput i, string lang, string at, string timeZone)
    {
        // Without a room binding the label is not stripped, so the whole folio label,
        // edge-trimmed, becomes the guest name.
        var room = !string.IsNullOrEmpty(i.Folio.RoomId) ? i.RoomLabel ?? "" : "";
        var guest = GuestFromFolioLabel(i.Folio.Label, room);
        return new RoomChargeSlipData(room, i.Items, i.Amount, at, lang)
        {
            HotelName = i.HotelName,
            GuestName = guest.Length > 0 ? guest : null,
            OrderNumber = i.OrderNumber,
            Currency = i.Currency,
            TimeZone = timeZone,
        };
    }
}

/// <summary>
/// Data-only room-charge text maps. The slip renderer lives in <see cref="RoomChargeSlipPaper"/>.
/// </summary>
public static class RoomChargeSlipTexts
{
    /// <summary>
    /// ToInput indexes all six keys directly, so every language set needs every key. "en" must
    /// exist as the fallback.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Paper = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal)
    {
        ["en"] = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["roomChargeTitle"] = "Room charge", ["order"] = "Order {n}", ["amount"] = "Amount",
            ["chargeConsent"] = "Please charge this amount to my room",
            ["stubTitle"] = "Cashier stub", ["cutHere"] = "- - - - - - - - - - - - - - - -",
        },
        ["ru"] = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["roomChargeTitle"] = "Начисление на номер", ["order"] = "Заказ {n}", ["amount"] = "Сумма",
            ["chargeConsent"] = "Прошу записать эту сумму на мой номер",
            ["stubTitle"] = "Корешок кассе", ["cutHere"] = "- - - - - - - - - - - - - - - -",
        },
        ["ka"] = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["roomChargeTitle"] = "ოთახზე დარიცხვა", ["order"] = "შეკვეთა {n}", ["amount"] = "თანხა",
            ["chargeConsent"] = "გთხოვთ, ეს თანხა ჩაწეროთ ჩემს ოთახზე",
            ["stubTitle"] = "მოლარის ნაწილი", ["cutHere"] = "- - - - - - - - - - - - - - - -",
        },
    };

    /// <summary>
    /// Every set needs "room" and "guestSign", and "en" must exist as the fallback.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Bill = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal)
    {
        ["en"] = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["room"] = "Room", ["guestSign"] = "Guest signature",
        },
        ["ru"] = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["room"] = "Номер", ["guestSign"] = "Подпись гостя",
        },
        ["ka"] = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["room"] = "ოთახი", ["guestSign"] = "სტუმრის ხელმოწერა",
        },
        ["tr"] = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["room"] = "Oda", ["guestSign"] = "Misafir imzası",
        },
        ["el"] = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["room"] = "Δωμάτιο", ["guestSign"] = "Υπογραφή επισκέπτη",
        },
        ["hy"] = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["room"] = "Համար", ["guestSign"] = "Հյուրի ստորագրություն",
        },
        ["az"] = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["room"] = "Otaq", ["guestSign"] = "Qonağın imzası",
        },
        ["de"] = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["room"] = "Zimmer", ["guestSign"] = "Unterschrift des Gastes",
        },
        ["fr"] = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["room"] = "Chambre", ["guestSign"] = "Signature du client",
        },
        ["es"] = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["room"] = "Habitación", ["guestSign"] = "Firma del huésped",
        },
        ["it"] = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["room"] = "Camera", ["guestSign"] = "Firma dell’ospite",
        },
        ["uk"] = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["room"] = "Номер", ["guestSign"] = "Підпис гостя",
        },
        ["pl"] = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["room"] = "Pokój", ["guestSign"] = "Podpis gościa",
        },
        ["zh"] = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["room"] = "房间", ["guestSign"] = "客人签名",
        },
        ["ar"] = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["room"] = "الغرفة", ["guestSign"] = "توقيع النزيل",
        },
        ["he"] = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["room"] = "חדר", ["guestSign"] = "חתימת האורח",
        },
        ["pt"] = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["room"] = "Quarto", ["guestSign"] = "Assinatura do hóspede",
        },
    };
}
