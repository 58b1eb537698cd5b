using System.Globalization;
using System.Text.RegularExpressions;

namespace Garvora.Orders.RuSale;

/// <summary>Строка чека для ЕГАИС-гейта продажи: позиция, количество,
/// отсканированная марка, объём порции и цена за единицу.</summary>
public sealed record EgaisGateLine(
    string LineId,
    string ItemId,
    string VariantId,
    string Name,
    double Qty = 1,
    string? EgaisMark = null,
    int PortionMl = 0,
    bool PortionUnknown = false,
    double UnitPrice = 0);

public sealed record EgaisSaleContext(
    DateTime LocalNow,
    string? BusinessType,
    EgaisLocationSettings Settings,
    bool AgeConfirmed,
    bool Offline = false);

/// <summary>ЕГАИС-гейт продажи алкоголя: подсчёт причин отказа.</summary>
public static class EgaisSale
{
    public const string DefaultBanStart = "23:00";
    public const string DefaultBanEnd = "08:00";
    public const double MrcMinAbv = 28.0;
    private static readonly HashSet<string> Categories = ["beer", "cider", "poire", "mead", "wine", "spirits", "other"];
    private static readonly HashSet<string> BeerFamily = ["beer", "cider", "poire", "mead"];
    private static readonly (double Vol, int Abv)[] MrcSpiritsOtherScale = [(29, 325), (39, 325), (40, 409)];
    private const int MrcSpiritsOtherPerVolumeMl = 500;

    public static bool NeedsLicense(string? category) =>
        category is null || !Categories.Contains(category) || !BeerFamily.Contains(category);

    /// <summary>Пиво, сидр, пуаре и медовуха.</summary>
    public static bool IsBeerFamily(string? category) => category is not null && BeerFamily.Contains(category);

    /// <summary>Вид отметки на строке. Разлив (keg) и продукт без маркировки —
    /// null; лицензируемый алкоголь — Fsm, прочая маркировка — Cz.</summary>
    public static AlcoholMarkKind? RequiredMarkKind(EgaisCard? card)
    {
        if (card is null) return null;
        // Keg is checked before the alcohol flag, so keg lines never need a mark.
        if (card.MarkingKind == "keg") return null;
        if (card.IsAlcohol)
        {
            if (NeedsLicense(card.AlcoholCategory)) return AlcoholMarkKind.Fsm;
            return card.MarkingRequired ? AlcoholMarkKind.Cz : null;
        }
        return card.RequiresMarking ? AlcoholMarkKind.Cz : null;
    }

    /// <summary>Форма продажи строки:
    /// * bottle — полная или неизвестная ёмкость;
    /// * portion — порция меньше ёмкости бутылки;
    /// * noTare — порция без известной ёмкости.
    /// Не-Fsm позиции, пиво и кег — всегда bottle.</summary>
    public static EgaisLineShape LineShape(EgaisGateLine line, EgaisCard card)
    {
        if (card is null || !card.IsAlcohol || RequiredMarkKind(card) != AlcoholMarkKind.Fsm) return EgaisLineShape.Bottle;
        if (IsBeerFamily(card.AlcoholCategory) || card.MarkingKind == "keg") return EgaisLineShape.Bottle;
        if (line.PortionUnknown) return EgaisLineShape.NoTare;
        int lm = line.PortionMl;
        if (lm <= 0) return EgaisLineShape.Bottle;
        // Rounded away from zero, so 499.5 ml counts as 500; a 500 ml pour from a 500 ml bottle is
        // Bottle.
        int vm = (int)Math.Round(card.VolumeMl ?? 0, MidpointRounding.AwayFromZero);
        if (vm <= 0) return EgaisLineShape.NoTare;
        return lm < vm ? EgaisLineShape.Portion : EgaisLineShape.Bottle;
    }

    /// <summary>Первый GTIN карточки из 8/12/13/14 цифр.</summary>
    public static string? EanOf(EgaisCard? card)
    {
        if (card is null) return null;
        // Null barcodes count as empty; the first match in card order is returned trimmed.
        var bcs = card.Barcodes.Select(c => (c ?? "").Trim());
        return bcs.FirstOrDefault(c => c.Length is 8 or 12 or 13 or 14 && c.All(char.IsAsciiDigit));
    }

    /// <summary>МРЦ полной бутылки в рублях (по шкале крепости, на объём);
    /// для пива, вина и крепости не выше 28% — null.</summary>
    public static double? MrcFloorRub(EgaisCard? card)
    {
        if (card is null || !card.IsAlcohol) return null;
        var cat = card.AlcoholCategory;
        if (IsBeerFamily(cat) || cat == "wine") return null;
        if (card.Abv is not { } abv || !double.IsFinite(abv) || abv <= 0) return null;
        if (abv <= MrcMinAbv) return null;
        if (card.VolumeMl is not { } vol || !double.IsFinite(vol) || vol <= 0) return null;
        var tier = MrcSpiritsOtherScale.FirstOrDefault(s => abv <= s.Vol);
        // No tier matches above 40% ABV, and FirstOrDefault then yields a tuple with Abv 0, so the
        // last tier's 409 is used.
        int basisLongMl = tier.Abv > 0 ? tier.Abv : MrcSpiritsOtherScale[^1].Abv;
        // Rounded up to whole rubles: 35% ABV in 700 ml gives 325*700/500 = 455; 45% in 500 ml
        // gives 409.
        return Math.Ceiling(basisLongMl * vol / MrcSpiritsOtherPerVolumeMl);
    }

    /// <summary>«HH:MM» → минуты от полуночи 0..1439.</summary>
    public static int? ParseHhMm(string? value)
    {
        var m = Regex.Match((value ?? "").Trim(), @"^([0-9]{1,2}):([0-9]{2})$");
        if (!m.Success) return null;
        var h = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        var mi = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        // "7:05" gives 425; "24:00" and "12:60" give null.
        return h > 23 || mi > 59 ? null : h * 60 + mi;
    }

    /// <summary>Окно запрета продажи алкоголя (по умолчанию 23:00-08:00) и
    /// применимость: розница или заведение в МКД с включённым запретом.</summary>
    public static (string Start, string End, bool Applicable) SaleBanOf(string? businessType, EgaisLocationSettings s)
    {
        // An invalid or null stored value becomes null, so the default takes its place; a valid
        // one is kept trimmed.
        string stored(string v) => ParseHhMm(v) is not null ? v.Trim() : null!;
        var start = stored(s.BanStart!) ?? DefaultBanStart;
        var end = stored(s.BanEnd!) ?? DefaultBanEnd;
        var applies = string.Equals((businessType ?? "").Trim(), "retail", StringComparison.OrdinalIgnoreCase)
                      || (s.VenueInMkd && s.MkdCurfewEnabled);
        return (start, end, applies);
    }

    /// <summary>Момент внутри полуинтервала [start,end) по локальным минутам;
    /// переход через полночь — два отрезка.</summary>
    public static bool IsWithinSaleBan(DateTime localNow, string start, string end)
    {
        var s = ParseHhMm(start); var e = ParseHhMm(end);
        // Equal start and end means no ban at all.
        if (s is null || e is null || s == e) return false;
        int now = localNow.Hour * 60 + localNow.Minute;
        var (from, to) = (s.Value, e.Value);
        // With 23:00-08:00, 23:30 and 07:59 are banned and 08:00 is not; seconds are ignored.
        return from <= to ? now >= from && now < to : now >= from || now < to;
    }

    /// <summary>Действует ли запрет продажи в момент <paramref name="localNow"/>.
    /// <paramref name="businessType"/> может быть null/пустым.</summary>
    public static bool SaleBannedAt(DateTime localNow, string? businessType, EgaisLocationSettings s)
    {
        var (start, end, applicable) = SaleBanOf(businessType, s);
        return applicable && IsWithinSaleBan(localNow, start, end);
    }

    /// <summary>Лицензия с датой истечения раньше сегодняшнего дня — просрочена.</summary>
    public static bool LicenseExpired(string? date, DateTime localNow)
    {
        var m = Regex.Match((date ?? "").Trim(), @"^([0-9]{4})-([0-9]{2})-([0-9]{2})$");
        // A missing, malformed or impossible date never counts as expired.
        if (!m.Success) return false;
        if (!DateTime.TryParseExact(m.Value, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var exp)) return false;
        // The licence is still valid on its expiry day itself.
        return exp.Date < localNow.Date;
    }

    /// <summary>Гейт-чек продажи: сводка причин отказа по карточкам
    /// <paramref name="cardOf"/> (ItemId/VariantId) + реквизиты построчно.
    /// Каждая причина — один kind со всеми именами строк.</summary>
    public static EgaisSaleCheck Check(
        IEnumerable<EgaisGateLine> lines,
        Func<string, string?, EgaisCard?> cardOf,
        EgaisSaleContext ctx)
    {
        var refusals = new Dictionary<EgaisRefusalKind, List<string>>();
        void Refuse(EgaisRefusalKind q, string name)
        {
            if (!refusals.TryGetValue(q, out var list)) refusals[q] = list = [];
            // Each name is listed once per kind, however many lines carry it.
            if (!list.Contains(name)) list.Add(name);
        }

        // Keys are compared ordinally, and a repeated LineId keeps the last line's requisites.
        var reqs = new Dictionary<string, EgaisLineRequisites>(StringComparer.Ordinal);
        bool alcohol = false;
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line.ItemId)) continue;
            var card = cardOf(line.ItemId, line.VariantId);
            if (card is null || !card.IsAlcohol) continue;
            // Beer-family lines also set this, so they still trigger the sale ban and age
            // refusals.
            alcohol = true;

            if (IsBeerFamily(card.AlcoholCategory)) continue; // пиво и сидр — без ЕГАИС-реквизитов

            var alcCode = card.EgaisAlcCode?.Trim();
            if (string.IsNullOrEmpty(alcCode)) { Refuse(EgaisRefusalKind.AlcCodeMissing, line.Name); continue; }

            // Licence and offline refusals don't skip the line, so it still gets its other checks
            // and its requisites.
            if (NeedsLicense(card.AlcoholCategory) && LicenseExpired(ctx.Settings.LicenseExpiresAt, ctx.LocalNow))
                Refuse(EgaisRefusalKind.LicenseExpired, line.Name);
            if (ctx.Offline) Refuse(EgaisRefusalKind.Offline, line.Name);

            string? mark = null, ean = null;
            if (RequiredMarkKind(card) == AlcoholMarkKind.Fsm)
            {
                // Форма продажи проверяется до марки и GTIN.
                var shape = LineShape(line, card);
                if (shape == EgaisLineShape.Portion) { Refuse(EgaisRefusalKind.Portion, line.Name); continue; }
                if (shape == EgaisLineShape.NoTare) { Refuse(EgaisRefusalKind.Tare, line.Name); continue; }
                mark = line.EgaisMark?.Trim();
                // Any quantity other than 1 is refused as MarkMissing, even when a mark is
                // present.
                if (string.IsNullOrEmpty(mark) || line.Qty != 1) { Refuse(EgaisRefusalKind.MarkMissing, line.Name); continue; }
                ean = EanOf(card);
                if (ean is null) { Refuse(EgaisRefusalKind.EanMissing, line.Name); continue; }
            }

            var floor = MrcFloorRub(card);
            // The 1e-9 margin keeps a price equal to the floor from failing through rounding
            // error; a UnitPrice of 0 skips the check.
            if (floor is not null && line.UnitPrice > 0 && line.UnitPrice + 1e-9 < floor.Value)
                Refuse(EgaisRefusalKind.BelowMrc, line.Name);

            if (!string.IsNullOrEmpty(line.LineId))
                reqs[line.LineId] = new EgaisLineRequisites(alcCode, mark, ean, floor);
            else
                Refuse(EgaisRefusalKind.MarkMissing, line.Name); // без LineId реквизиты некуда записать
        }

        if (alcohol)
        {
            // Запрет по времени и неподтверждённый возраст — общие причины без имён строк.
            if (SaleBannedAt(ctx.LocalNow, ctx.BusinessType, ctx.Settings))
                refusals[EgaisRefusalKind.SaleBanned] = [];
            if (!ctx.AgeConfirmed)
                refusals[EgaisRefusalKind.AgeNotConfirmed] = [];
        }

        // Sorting by kind keeps the output order independent of line order.
        var ordered = refusals
            .OrderBy(kv => kv.Key)
            .Select(kv => new EgaisRefusal(kv.Key, kv.Value))
            .ToList();
        return new EgaisSaleCheck(ordered, reqs, alcohol);
    }

    /// <summary>Имена позиций, итог которых в копейках после скидки ниже МРЦ.</summary>
    public static IReadOnlyList<string> BelowMrcAfterDiscount(
        IEnumerable<(string Name, double? Mrc, double Price, long NetKop)> lines) =>
        lines.Where(l => l.Mrc is > 0 && l.NetKop < (long)Math.Round(l.Mrc.Value * 100, MidpointRounding.AwayFromZero))
             .Select(l => l.Name).Distinct().ToList();

    /// <summary>Код блокировки по ответу фискализации: null при успехе,
    /// «unavailable» при пропуске, иначе по HTTP-статусу.</summary>
    public static string? FiscalBlock(bool ok, bool skipped, int? status) =>
        ok ? null
        : skipped ? "unavailable"
        : status switch { 400 => "not_configured", 502 => "rejected", _ => "failed" };
}
