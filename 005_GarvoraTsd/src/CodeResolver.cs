/*
 * Turns a classified scan into a match against the local snapshot store. Invalid and label scans
 * (GS1, box, cargo place) pass straight through. PLU scans try a PLU lookup first and fall back to
 * barcode candidates. EAN and marked scans search by GTIN and raw code together. BarcodeCandidates
 * expands one code into the lookup keys shared by every path, and Pick folds the products found
 * into Unknown, Product or Ambiguous. OptionsFor builds the classifier options that produce the
 * ScanClass values consumed here.
 */
using Garvora.Scan.Classify;

namespace Garvora.Tsd;

/// <summary>
/// Кандидаты для поиска товара в локальном кэше (EAN-8/12/13/14 + числовой код без нулей,
/// зрело из TsdControlService.BarcodeCandidates) и разбор ШК через Garvora.Scan.Classify
/// (зрело из TsdControlService.ClassifyScan/ResolveCode).
/// </summary>
public static class CodeResolver
{
    /// <summary>Кандидаты кода с разными типами/угловыми нулями; без дублей, порядок сохранён.</summary>
    public static IReadOnlyList<string> BarcodeCandidates(string code)
    {
        var c = code.Trim();
        // Blank or whitespace-only input yields no candidates, so the store is queried with an
        // empty list.
        if (c.Length == 0)
        {
            return [];
        }

        // The trimmed code as scanned always comes first, ahead of any derived variant.
        var list = new List<string> { c };

        if (c.All(char.IsAsciiDigit))
        {
            // Example: "00123" gives nozero "123", then "00000123", "000000000123",
            // "0000000000123", "00000000000123" and finally "123".
            var nozero = c.TrimStart('0');
            foreach (var len in new[] { 8, 12, 13, 14 })
            {
                // A code longer than a length gets no variant for it, so a 13-digit code yields
                // only its 13- and 14-digit forms.
                if (nozero.Length <= len)
                {
                    Add(nozero.PadLeft(len, '0'));
                }
            }

            // An all-zero code strips to empty; only its padded forms are added, never the empty
            // string.
            if (nozero.Length > 0)
            {
                Add(nozero);
            }
        }

        return list;

        void Add(string s)
        {
            if (!list.Contains(s))
            {
                list.Add(s);
            }
        }
    }

    /// <summary>Опции классификатора из настроек (P5 «Обработка сканирования»); default — без настроек.</summary>
    public static ScanClassifyOptions OptionsFor(TsdSettings settings, ScanClassifyOptions? scanner = null)
    {
        var s = settings ?? new TsdSettings(null);
        var scan = scanner ?? ScanClassifyOptions.Default;
        // Scanner values win; settings fill in only the fields the scanner left null.
        return scan with
        {
            WeightPrefixes = scan.WeightPrefixes ?? s.WeightPrefixes,
            WeightMode = scan.WeightMode ?? ScanWire.ParseWeightMode(s.WeightMode),
        };
    }

    /// <summary>Классифицировать скан По правилам Garvora.Scan; неоднозначный ШК → Ambiguous.</summary>
    public static CodeMatch Resolve(ISnapshotStore store, string scope, ScanClass scan)
    {
        switch (scan.Kind)
        {
            case ScanKind.Invalid:
                return new CodeMatch.Invalid(scan);
            case ScanKind.Gs1:
            case ScanKind.Box:
            case ScanKind.CargoPlace:
                return new CodeMatch.Label(scan);
            case ScanKind.Plu:
            {
                // The PLU is tried as given, then again without leading zeros.
                var byPlu = scan.Plu is { } p
                    ? store.ProductByPlu(scope, p) ?? store.ProductByPlu(scope, p.TrimStart('0'))
                    : null;
                // Barcode lookup runs only when the PLU found nothing; products are deduplicated
                // by Id.
                var byCode = byPlu is null
                    ? store.ProductsByCodes(scope, BarcodeCandidates(scan.Code)).DistinctBy(x => x.Id).ToList()
                    : new List<TsdProduct>();
                if (byCode.Count > 1)
                {
                    return new CodeMatch.Ambiguous(byCode, scan);
                }

                var hit = byPlu ?? byCode.FirstOrDefault();
                // Only PLU hits carry a weight quantity derived from the scan.
                return hit is { } by ? new CodeMatch.Product(by, WeightQty(by, scan), null, scan) : new CodeMatch.Unknown(scan.Code, scan);
            }
            case ScanKind.Ean:
            case ScanKind.Marked:
            {
                var gtin = scan.Gtin ?? scan.ContentGtin;
                // GTIN-based candidates precede those from the raw code; overlaps are removed
                // later in Pick by product Id.
                var codes = BarcodeCandidates(gtin ?? string.Empty).Concat(BarcodeCandidates(scan.Code)).ToList();
                // For marked scans the full scanned code is passed on as the marking.
                return Pick(store.ProductsByCodes(scope, codes), scan, scan.Kind == ScanKind.Marked ? scan.Code : null);
            }
            default:
                return Pick(store.ProductsByCodes(scope, BarcodeCandidates(scan.Code)), scan, null);
        }
    }

    private static CodeMatch Pick(IReadOnlyList<TsdProduct> found, ScanClass scan, string? marking)
    {
        // One product matched through several candidate codes counts once.
        var hits = found.DistinctBy(p => p.Id).ToList();
        return hits.Count switch
        {
            0 => new CodeMatch.Unknown(scan.Code, scan),
            1 => new CodeMatch.Product(hits[0], null, marking, scan),
            _ => new CodeMatch.Ambiguous(hits, scan),
        };
    }

    // кг → граммы / 1000; г → граммы; шт/прочее → не устанавливается.
    private static double? WeightQty(TsdProduct p, ScanClass scan)
    {
        if (scan.Grams is not { } g)
        {
            return null;
        }

        // Example: 1250 grams with unit "kg" gives 1.25; with unit "g" it gives 1250.
        return p.Unit.ToLowerInvariant() switch
        {
            "kg" or "кг" => g / 1000.0,
            "g" or "г" or "gr" => (double)g,
            _ => null,
        };
    }
}
