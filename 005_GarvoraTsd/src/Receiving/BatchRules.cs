using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Scan.Classify;

namespace Garvora.Tsd.Receiving;

/// <summary>Партия прихода (номер и срок). <see cref="IsEmpty"/> — всё пустое: строка шлётся без
/// <c>batch</c>.</summary>
public sealed record BatchInput(
    String? Lot, String? Expiry) {
    public Boolean IsEmpty => String.IsNullOrWhiteSpace(Lot) && String.IsNullOrWhiteSpace(Expiry);

    /// <summary>Тело партии в очередь. Пустые и невалидные поля <b>явно опускаются</b>, номер обрезается
    /// до 64 символов; пустая партия — null.</summary>
    public JsonObject? ToJson() {
        if (IsEmpty) return null;
        var o = new JsonObject();
        var l = Lot?.Trim();
        // Lot is trimmed and cut to 64 characters; an empty result adds no "lot" key.
        if (!String.IsNullOrEmpty(l)) o["lot"] = l.Length > 64 ? l[..64] : l;
        // An invalid expiry is left out, so a batch with only a bad date is sent as an empty
        // object, not null.
        if (BatchRules.IsIsoDate(Expiry)) o["expiry"] = Expiry;
        return o;
    }
}

/// <summary>Чистые правила партии: разбор скана и ручного ввода срока, проверка полноты и годности.</summary>
public static partial class BatchRules {
    /// <summary>Партия из распознанного скана (номер и срок, если они есть).</summary>
    public static BatchInput? FromScan(ScanClass? scan) {
        // The lot is kept as scanned, untrimmed; a scan with neither a lot nor a valid expiry
        // gives null.
        var lot = String.IsNullOrWhiteSpace(scan?.Lot) ? null : scan.Lot;
        var exp = IsIsoDate(scan?.Expiry) ? scan.Expiry : null;
        return lot == null && exp == null ? null : new(lot, exp);
    }

    public static Boolean Required(TsdProduct p) => p.ShelfLife;

    /// <summary>Карточкам со сроком годности нужен валидный срок; остальным партия не обязательна.</summary>
    public static Boolean Complete(TsdProduct p, BatchInput? b) => !Required(p) || IsIsoDate(b?.Expiry);

    /// <summary>JS <c>/^\d{4}-\d{2}-\d{2}$/</c>: в .NET <c>$</c> совпал бы с концом ПОСЛЕ хвостового
    /// <c>\n</c> (<c>"…20\n"</c>); строгость — до конца строки.</summary>
    [GeneratedRegex(@"^[0-9]{4}-[0-9]{2}-[0-9]{2}\z")]
    private static partial Regex IsoRe();

    /// <summary>
    /// Accepts year-first dates with ".", "/", "-" or a space and one- or two-digit month and day:
    /// "2025/3/7" becomes "2025-03-07".
    /// </summary>
    [GeneratedRegex(@"^([0-9]{4})[./\- ]([0-9]{1,2})[./\- ]([0-9]{1,2})\z")]
    private static partial Regex YearFirstRe();

    /// <summary>
    /// A two-digit year is later read as 20YY; three-digit years do not match.
    /// </summary>
    [GeneratedRegex(@"^([0-9]{1,2})[./\- ]([0-9]{1,2})[./\- ]([0-9]{2}|[0-9]{4})\z")]
    private static partial Regex DayFirstRe();

    [GeneratedRegex(@"^[0-9]{6}\z")]
    private static partial Regex Digits6Re();

    [GeneratedRegex(@"^[0-9]{8}\z")]
    private static partial Regex Digits8Re();

    public static Boolean IsIsoDate(String? s)
        => s != null && IsoRe().IsMatch(s) && DateOnly.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    /// <summary>Срок, как пишут вручную: ГГГГ-ММ-ДД/точки — как есть; ДД.ММ.ГГГГ/ДД/ММ/ГГ — день
    /// первым; 6 цифр ДДММГГ; 8 цифр ДДММГГГГ. Неразбираемое/несуществующее → null.</summary>
    public static String? ParseUserDate(String text) {
        var s = text.Trim();
        if (IsIsoDate(s)) return s;
        var m = YearFirstRe().Match(s);
        if (m is { Success: true }) return Iso(Int32.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), Int(m.Groups[2].Value), Int(m.Groups[3].Value));
        String y, mo, d;
        var m2 = DayFirstRe().Match(s);
        if (m2 is { Success: true }) {
            var d1 = Int(m2.Groups[1].Value);
            var m1 = Int(m2.Groups[2].Value);
            y = m2.Groups[3].Value;
            mo = m1.ToString(CultureInfo.InvariantCulture);
            d = d1.ToString(CultureInfo.InvariantCulture);
        } else if (Digits6Re().IsMatch(s)) {
            // Six digits are DDMMYY: "070325" gives 2025-03-07.
            y = s[^2..];
            mo = s[2..4];
            d = s[..2];
        } else if (Digits8Re().IsMatch(s)) {
            // Eight digits are DDMMYYYY: "07032025" gives 2025-03-07.
            y = s[4..];
            mo = s[2..4];
            d = s[..2];
        } else return null;
        // Iso revalidates the date, so "31.02.25" returns null.
        return Iso(y.Length == 2 ? 2000 + Int(y) : Int(y), Int(mo), Int(d));
    }

    private static Int32 Int(String s) => Int32.Parse(s, CultureInfo.InvariantCulture);

    private static String? Iso(Int32 y, Int32 m, Int32 d) {
        // Zero-padding on the invariant culture gives "2025-03-07" on any device.
        var s = String.Create(CultureInfo.InvariantCulture, $"{y:0000}-{m:00}-{d:00}");
        return IsIsoDate(s) ? s : null;
    }

    /// <summary>Срок строго меньше сегодня (сегодняшний день годен). <paramref name="today"/> — для тестов
    /// детерминированно.</summary>
    public static Boolean Expired(String? expiry, DateOnly? today = null)
        => IsIsoDate(expiry) && DateOnly.ParseExact(expiry!, "yyyy-MM-dd", CultureInfo.InvariantCulture) < (today ?? DateOnly.FromDateTime(DateTime.Now));

    /// <summary>Экранная форма срока: ISO → ДД.ММ.ГГГГ.</summary>
    public static String ToUserDate(String? iso) => IsIsoDate(iso) ? iso![8..] + "." + iso![5..7] + "." + iso[..4] : "";
}
