/*
 * Turns one raw scan string into a ScanClass. Classify first normalizes the string: it trims
 * edges, repairs the keyboard layout, strips the scanner prefix, suffix and AIM identifier, and
 * maps GS substitutes. It then tries service labels, cell prefixes, bracketed GS1, all-digit
 * retail and scale codes, marking codes, strict GS1 element strings, excise marks and 29-character
 * tobacco packs, in that order. An invalid GS1 result may be held back until the excise and
 * tobacco-pack shapes have been tried. Both GS1 parsers share the AI length tables and the GS
 * constant, and produce field lists that FromGs1 checks and maps. HID helpers separately rebuild a
 * raw string from key events, and all lookup tables are built once and only read afterwards.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Garvora.Scan.Classify;

public static class ScanClassifier
{
    /// <summary>
    /// Len is the exact length when Fixed and the maximum otherwise. Numeric selects a digits-only
    /// check instead of CSET 82. Predefined marks AIs that SerializeGs1 never follows with a GS.
    /// </summary>
    private sealed record AiSpec(int Len, bool Fixed, bool Numeric, bool Predefined);
    private sealed record Gs1Field(string Ai, string Value);
    /// <summary>
    /// Restored is true when serializing Fields would emit more GS characters than the input
    /// contained.
    /// </summary>
    private sealed record MarkingParse(List<Gs1Field> Fields, bool Restored);

    /// <summary>
    /// Keys are three-character AIM identifiers compared ordinally, so case matters: "]d2" and
    /// "]D2" are different keys.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, ScanSymbology> Aim = BuildAim();
    /// <summary>
    /// For these symbologies, Classify skips the all-digit checks and reports a failed GS1 parse as
    /// invalid instead of Unknown.
    /// </summary>
    static readonly HashSet<ScanSymbology> Gs1Symbologies =
        [ScanSymbology.Gs1_128, ScanSymbology.Gs1DataMatrix, ScanSymbology.Gs1Qr, ScanSymbology.Gs1DataBar];
    /// <summary>
    /// This set decides whether ClassifyDigits reports a bad check digit as an invalid EAN or as
    /// plain Unknown.
    /// </summary>
    static readonly HashSet<ScanSymbology> EanSymbologies =
        [ScanSymbology.Ean13, ScanSymbology.Ean8, ScanSymbology.UpcA, ScanSymbology.UpcE, ScanSymbology.Itf];

    static Dictionary<string, ScanSymbology> BuildAim()
    {
        var m = new Dictionary<string, ScanSymbology>(StringComparer.Ordinal);
        // Add writes through the indexer, so a repeated identifier would silently take the later
        // symbology.
        void Add(ScanSymbology s, params string[] ids) { foreach (var i in ids) m[i] = s; }
        Add(ScanSymbology.Ean13, "]E0", "]E1", "]E2", "]E3");
        Add(ScanSymbology.Ean8, "]E4");
        Add(ScanSymbology.Itf, "]I0", "]I1");
        Add(ScanSymbology.Code128, "]C0", "]C2", "]C4");
        Add(ScanSymbology.Gs1_128, "]C1");
        Add(ScanSymbology.Code39, "]A0", "]A1", "]A2", "]A3", "]A4", "]A5", "]A7");
        Add(ScanSymbology.Code93, "]G0");
        Add(ScanSymbology.Codabar, "]F0", "]F1", "]F2", "]F4");
        Add(ScanSymbology.DataMatrix, "]d1", "]d3", "]d4", "]d6");
        Add(ScanSymbology.Gs1DataMatrix, "]d2", "]d5");
        Add(ScanSymbology.Qr, "]Q0", "]Q1", "]Q2", "]Q4", "]Q6");
        Add(ScanSymbology.Gs1Qr, "]Q3", "]Q5");
        Add(ScanSymbology.Pdf417, "]L0", "]L1", "]L2");
        Add(ScanSymbology.Aztec, "]z0", "]z1", "]z2", "]z3");
        Add(ScanSymbology.Gs1DataBar, "]e0");
        return m;
    }

    public static bool IsGs1Symbology(ScanSymbology? s)
        => s is { } v && Gs1Symbologies.Contains(v);

    const char Gs = '\u001D';
    const RegexOptions Rx = RegexOptions.CultureInvariant;

    /// <summary>
    /// The pattern matches eight digits whose first, number-system digit is 0 or 1; \z also rejects
    /// a trailing newline, which $ would accept.
    /// </summary>
    static readonly Regex UpcE = new(@"^[01][0-9]{7}\z", Rx);
    /// <summary>
    /// LookupAi tries 2-digit keys before 3- and 4-digit ones, so a 2-digit key here shadows every
    /// longer AI that starts with it. For example, adding "31" would hide all 31nn measures.
    /// </summary>
    static readonly Dictionary<string, AiSpec> Ai2 = new(StringComparer.Ordinal)
    {
        ["00"] = P(18), ["01"] = P(14), ["02"] = P(14), ["03"] = P(14), ["04"] = P(16),
        ["10"] = V(20), ["11"] = P(6), ["12"] = P(6), ["13"] = P(6), ["15"] = P(6),
        ["16"] = P(6), ["17"] = P(6), ["18"] = P(6), ["19"] = P(6), ["20"] = P(2),
        ["21"] = V(20), ["22"] = V(20), ["30"] = V(8, true), ["37"] = V(8, true),
        ["90"] = V(30), ["91"] = V(90), ["92"] = V(90), ["93"] = V(90), ["94"] = V(90),
        ["95"] = V(90), ["96"] = V(90), ["97"] = V(90), ["98"] = V(90), ["99"] = V(90),
    };
    static readonly Dictionary<string, AiSpec> Ai3 = new(StringComparer.Ordinal)
    {
        ["235"] = V(28), ["240"] = V(30), ["241"] = V(30), ["242"] = V(6, true), ["243"] = V(20),
        ["250"] = V(30), ["251"] = V(30), ["253"] = V(30), ["254"] = V(20), ["255"] = V(25),
        ["400"] = V(30), ["401"] = V(30), ["402"] = F(17, true), ["403"] = V(30),
        ["410"] = P(13), ["411"] = P(13), ["412"] = P(13), ["413"] = P(13), ["414"] = P(13),
        ["415"] = P(13), ["416"] = P(13), ["417"] = P(13), ["420"] = V(20), ["421"] = V(12),
        ["422"] = F(3, true), ["423"] = V(15, true), ["424"] = F(3, true), ["425"] = V(15, true),
        ["426"] = F(3, true), ["427"] = V(3),
    };
    /// <summary>
    /// Four-digit AIs missing from this table can still resolve through the measure and amount
    /// patterns in LookupAi.
    /// </summary>
    static readonly Dictionary<string, AiSpec> Ai4 = new(StringComparer.Ordinal)
    {
        ["7001"] = F(13, true), ["7002"] = V(30), ["7003"] = F(10, true), ["7004"] = V(4, true),
        ["7006"] = F(6, true), ["7007"] = V(12, true), ["7008"] = V(3), ["7009"] = V(10),
        ["7010"] = V(2), ["8001"] = F(14, true), ["8002"] = V(20), ["8003"] = V(30),
        ["8004"] = V(30), ["8005"] = F(6, true), ["8006"] = F(18, true), ["8007"] = V(34),
        ["8008"] = V(12, true), ["8009"] = V(50), ["8012"] = V(20), ["8013"] = V(25),
        ["8017"] = F(18, true), ["8018"] = F(18, true), ["8019"] = V(10, true), ["8020"] = V(25),
        ["8026"] = F(18, true), ["8110"] = V(70), ["8111"] = F(4, true), ["8112"] = V(70),
        ["8200"] = V(70),
    };
    /// <summary>
    /// Measure covers 3100–3699, which LookupAi treats as fixed at six digits. Amount and AmountCur
    /// get numeric maximums of 15 and 18.
    /// </summary>
    static readonly Regex Measure = new(@"^3[1-6][0-9][0-9]\z", Rx);
    static readonly Regex Amount = new(@"^39[02][0-9]\z", Rx);
    static readonly Regex AmountCur = new(@"^39[13][0-9]\z", Rx);

    /// <summary>
    /// F specs are fixed-length but not predefined, so SerializeGs1 still writes a GS after them. P
    /// specs are both fixed and predefined.
    /// </summary>
    static AiSpec F(int len, bool numeric = true) => new(len, true, numeric, false);
    static AiSpec V(int len, bool numeric = false) => new(len, false, numeric, false);
    static AiSpec P(int len) => new(len, true, true, true);

    /// <summary>
    /// Both bounds are clamped, so out-of-range slices shrink instead of throwing: Sl("abc", 2, 6)
    /// gives "c" and Sl("abc", 5, 6) gives "".
    /// </summary>
    static string Sl(string s, int from, int to)
    {
        var a = Math.Clamp(from, 0, s.Length);
        var b = Math.Clamp(to, a, s.Length);
        return s[a..b];
    }

    /// <summary>
    /// Returns the AI text actually matched together with its spec. Near the end of the string the
    /// clamped slices come back shorter and simply miss every table.
    /// </summary>
    static (string Ai, AiSpec Spec)? LookupAi(string s, int pos)
    {
        var k = Sl(s, pos, pos + 2);
        if (Ai2.TryGetValue(k, out var spec)) return (k, spec);
        k = Sl(s, pos, pos + 3);
        if (Ai3.TryGetValue(k, out spec)) return (k, spec);
        k = Sl(s, pos, pos + 4);
        // A 4-digit candidate must be complete and numeric before the patterns run; "310" at the
        // very end yields three characters and so returns null.
        if (k.Length != 4 || !AllDigits(k)) return null;
        if (Ai4.TryGetValue(k, out spec)) return (k, spec);
        // For example, "3103" resolves to a fixed six-digit numeric value.
        if (Measure.IsMatch(k)) return (k, P(6));
        if (Amount.IsMatch(k)) return (k, V(15, true));
        if (AmountCur.IsMatch(k)) return (k, V(18, true));
        if (k.StartsWith("394", StringComparison.Ordinal)) return (k, F(4, true));
        if (k.StartsWith("395", StringComparison.Ordinal)) return (k, F(6, true));
        return null;
    }

    // GS1 AI value charset: ISO 646 Invariant (CSET 82)
    static bool IsCset82Char(char c) =>
        c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or
            '_' or ':' or ';' or '<' or '=' or '>' or '?' or '!' or '"' or '%' or
            '&' or '\'' or '(' or ')' or '*' or '+' or ',' or '-' or '.' or '/';
    static bool IsCset82(string s)
    {
        // An empty value is always rejected here and therefore also by ValueOk.
        if (s.Length == 0) return false;
        foreach (var c in s) if (!IsCset82Char(c)) return false;
        return true;
    }
    static bool ValueOk(AiSpec spec, string v)
    {
        if (v.Length == 0) return false;
        // With AI 10 (V(20)), "A1" passes but 21 characters fail; AI 11 (P(6)) needs exactly six
        // characters.
        if (spec.Fixed ? v.Length != spec.Len : v.Length > spec.Len) return false;
        return spec.Numeric ? AllDigits(v) : IsCset82(v);
    }

    /// <summary>
    /// Reads AI and value pairs left to right. It returns null on the first unknown AI or bad value
    /// instead of a partial list.
    /// </summary>
    static List<Gs1Field>? ParseGs1Strict(string s)
    {
        var fields = new List<Gs1Field>();
        var pos = 0;
        while (pos < s.Length)
        {
            // GS characters are skipped wherever they stand between fields, so doubled separators
            // or a GS after a fixed field are tolerated.
            if (s[pos] == Gs) { pos++; continue; }
            var h = LookupAi(s, pos);
            if (h is null) return null;
            var (ai, spec) = h.Value;
            var v0 = pos + ai.Length;
            int end;
            // A fixed field takes exactly Len characters whether or not a GS falls inside; a GS
            // caught in the span then fails the value check.
            if (spec.Fixed) end = v0 + spec.Len;
            else { var g = v0 <= s.Length ? s.IndexOf(Gs, v0) : -1; end = g < 0 ? s.Length : g; }
            if (end > s.Length) return null;
            var v = Sl(s, v0, end);
            if (!ValueOk(spec, v)) return null;
            fields.Add(new Gs1Field(ai, v));
            pos = end;
        }
        // Input that held only GS characters yields no fields and counts as a failure.
        return fields.Count > 0 ? fields : null;
    }

    /// <summary>
    /// BracketedAll requires that the whole string be "(AI)value" groups whose values are non-empty
    /// and contain no parentheses; BracketedOne then walks the same groups.
    /// </summary>
    static readonly Regex BracketedAll = new(@"^(\([0-9]{2,4}\)[^()]+)+\z", Rx);
    static readonly Regex BracketedOne = new(@"\(([0-9]{2,4})\)([^()]+)", Rx);

    static List<Gs1Field>? ParseGs1Bracketed(string s)
    {
        if (!BracketedAll.IsMatch(s)) return null;
        var fields = new List<Gs1Field>();
        foreach (Match m in BracketedOne.Matches(s))
        {
            var a = m.Groups[1].Value;
            var v = m.Groups[2].Value;
            var h = LookupAi(a, 0);
            // The bracketed text must be exactly a known AI: "(011)" resolves to "01" and is
            // rejected.
            if (h is null || h.Value.Ai != a) return null;
            if (!ValueOk(h.Value.Spec, v)) return null;
            fields.Add(new Gs1Field(a, v));
        }
        return fields;
    }

    /// <summary>
    /// These are the AIs accepted after the serial in a marking code, each with a fixed value
    /// length. MatchTail adds AI 92 and measure AIs at each position.
    /// </summary>
    static readonly (string Ai, int Len)[] MarkingTail =
        [("11", 6), ("17", 6), ("91", 4), ("93", 4), ("7003", 10), ("8005", 6)];
    /// <summary>
    /// The order is 13, 6, 7, 8, then 1–5, 9–12 and 14–20. The first serial length whose tail
    /// parses completely wins.
    /// </summary>
    static readonly int[] MarkingSerialLengths =
        [13, 6, 7, 8, .. Enumerable.Range(1, 20).Where(i => i is < 6 or > 8 and not 13)];
    static readonly Regex KmHead = new(@"^01([0-9]{14})21", Rx);

    static MarkingParse? ParseMarkingTemplate(string input)
    {
        // Each recorded GS position equals the number of non-GS characters before it, so a GS
        // right after a 20-character prefix is stored as 20.
        var gsAt = new HashSet<int>();
        var sb = new StringBuilder();
        foreach (var c in input)
        {
            if (c == Gs) gsAt.Add(sb.Length);
            else sb.Append(c);
        }
        var flat = sb.ToString();
        var head = KmHead.Match(flat);
        if (!head.Success) return null;
        foreach (var ser in MarkingSerialLengths)
        {
            var serial = Sl(flat, 18, 18 + ser);
            if (serial.Length != ser || !IsCset82(serial)) continue;
            // A GS may stand at 0, at 16 (between the GTIN and "21") or at 18+ser (just after the
            // serial). Any GS inside the GTIN digits or inside "21"+serial rules out this length.
            if (gsAt.Any(i => (i >= 1 && i < 16) || (i > 16 && i < 18 + ser))) continue;
            var tail = MatchTail(flat, 18 + ser, gsAt, []);
            if (tail is null) continue;
            var fields = new List<Gs1Field>([new("01", head.Groups[1].Value), new("21", serial)]);
            fields.AddRange(tail);
            // The template only counts as a marking code when a crypto AI (91, 92 or 93) was
            // found; otherwise the next serial length is tried.
            if (!fields.Any(f => f.Ai is "91" or "92" or "93")) continue;
            // Example: for "0104…21SERIAL93ABCD" with no GS, serializing writes one GS after the
            // variable AI 21, and one is more than zero, so the result is marked restored.
            var restored = SerializeGs1(fields).Count(c => c == Gs) > gsAt.Count;
            return new MarkingParse(fields, restored);
        }
        return null;
    }

    /// <summary>
    /// Depth-first backtracking: returns fields covering flat from pos to the end, or null when no
    /// combination fits.
    /// </summary>
    static List<Gs1Field>? MatchTail(string flat, int pos, HashSet<int> gsAt, HashSet<string> used)
    {
        // Reaching the end exactly counts as success with no further fields.
        if (pos == flat.Length) return [];
        var specs = new List<(string Ai, int[] Lens)>();
        foreach (var (ai, n) in MarkingTail) specs.Add((ai, [n]));
        var ai4 = Sl(flat, pos, pos + 4);
        if (Measure.IsMatch(ai4)) specs.Add((ai4, [6]));
        // With 48 characters after "92", the candidate lengths are 44 then 48. When exactly 44
        // remain, only one candidate is listed, which avoids a duplicate try.
        var rest = flat.Length - pos - 2;
        specs.Add(("92", rest == 44 ? [44] : [44, rest]));
        foreach (var (ai, lens) in specs)
        {
            // The used set allows each AI only once per code.
            if (!flat.AsSpan(pos).StartsWith(ai, StringComparison.Ordinal) || used.Contains(ai)) continue;
            foreach (var n in lens)
            {
                var vEnd = pos + ai.Length + n;
                // The n <= 0 check drops the remainder candidate when nothing, or a negative
                // count, is left after "92".
                if (n <= 0 || vEnd > flat.Length) continue;
                var v = flat[(pos + ai.Length)..vEnd];
                // Crypto AIs 91, 92 and 93 take CSET 82 values; all other tail AIs must be digits.
                if (ai is "91" or "92" or "93" ? !IsCset82(v) : !AllDigits(v)) continue;
                // A GS may sit at pos or at vEnd, but never strictly inside the field.
                if (gsAt.Any(i => i > pos && i < vEnd)) continue;
                // Each branch builds a fresh used set, so AIs tried on a failed branch don't block
                // later alternatives.
                var tail = MatchTail(flat, vEnd, gsAt, [.. used, ai]);
                if (tail is not null) return [new Gs1Field(ai, v), .. tail];
            }
        }
        return null;
    }

    /// <summary>
    /// The caller must pass an AI that LookupAi resolves, otherwise .Value on the null result
    /// throws. Every parser here only emits such AIs.
    /// </summary>
    static AiSpec SpecOf(string ai) => LookupAi(ai, 0)!.Value.Spec;

    /// <summary>variable AIs must be GS-terminated unless last field (GS1 General Spec §7.8.7)</summary>
    static string SerializeGs1(List<Gs1Field> fields)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < fields.Count; i++)
        {
            sb.Append(fields[i].Ai).Append(fields[i].Value);
            if (i < fields.Count - 1 && !SpecOf(fields[i].Ai).Predefined) sb.Append(Gs);
        }
        return sb.ToString();
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, giving the Gregorian rule: 2000 and 2024 get 29 days,
    /// while 2100 gets 28.
    /// </summary>
    static int DaysInMonth(int y, int mo) => mo switch
    {
        2 => y % 4 == 0 && y % 100 != 0 || y % 400 == 0 ? 29 : 28,
        4 or 6 or 9 or 11 => 30,
        _ => 31,
    };

    /// <summary>YYMMDD → YYYY-MM-DD · 31-е апреля невозможно</summary>
    static string? Gs1Date(string v)
    {
        if (v.Length != 6 || !AllDigits(v)) return null;
        // Two-digit years always map to 2000–2099.
        var year = 2000 + int.Parse(v[..2], CultureInfo.InvariantCulture);
        var mo = int.Parse(v[2..4], CultureInfo.InvariantCulture);
        var d = int.Parse(v[4..6], CultureInfo.InvariantCulture);
        if (mo is < 1 or > 12) return null;
        var max = DaysInMonth(year, mo);
        // Day 00 stands for the last day of the month: "240200" gives "2024-02-29" and "230200"
        // gives "2023-02-28".
        if (d == 0) d = max;
        if (d > max) return null;
        return $"{year.ToString("D4", CultureInfo.InvariantCulture)}-{mo.ToString("D2", CultureInfo.InvariantCulture)}-{d.ToString("D2", CultureInfo.InvariantCulture)}";
    }

    static string? NotEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;

    static ScanClass FromGs1(List<Gs1Field> fields, ScanSymbology? sym, bool restored)
    {
        var ais = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var f in fields)
        {
            // A repeated AI makes the whole code invalid, with the error reported as gs1-format.
            if (ais.ContainsKey(f.Ai)) return Invalid(SerializeGs1(fields), sym, ScanKind.Gs1, "gs1-format");
            ais[f.Ai] = f.Value;
        }
        var code = SerializeGs1(fields);
        var marking = ais.ContainsKey("01") && ais.ContainsKey("21")
            && (ais.ContainsKey("91") || ais.ContainsKey("92") || ais.ContainsKey("93"));
        // AI 00 takes precedence, so an SSCC that also carries marking AIs is classed as Sscc.
        var like = ais.ContainsKey("00") ? ScanKind.Sscc : marking ? ScanKind.Marking : ScanKind.Gs1;
        // AIs 00, 01 and 02 are check-digit validated. The first failure returns Invalid while
        // keeping the guessed kind in Like.
        foreach (var ai in new[] { "00", "01", "02" })
            if (ais.TryGetValue(ai, out var v) && !Gs1CheckValid(v)) return Invalid(code, sym, like, "check-digit");
        // The lowest 310n key wins, and its fourth digit sets the decimal places: "3103" with
        // "001250" gives 1250 / 10^3 = 1.25.
        var nwKey = ais.Keys.Where(k => NetWeight.IsMatch(k)).Order(StringComparer.Ordinal).FirstOrDefault();
        // Count prefers AI 30 over AI 37, and the crypto value prefers 92 over 93.
        var count = ais.GetValueOrDefault("30") ?? ais.GetValueOrDefault("37");
        var cryptoG = ais.GetValueOrDefault("92") ?? ais.GetValueOrDefault("93");
        var markingKind = like == ScanKind.Marking;
        // MarkingFormat is tobacco-block when 8005 is present, full when 91 or 92 is present, and
        // otherwise short. A marking with no 92 or 93 is flagged Incomplete. Flags stay null
        // rather than false when not set.
        return new ScanClass(like, code)
        {
            Symbology = sym,
            Sscc = NotEmpty(ais.GetValueOrDefault("00")),
            Gtin = NotEmpty(ais.GetValueOrDefault("01")), ContentGtin = NotEmpty(ais.GetValueOrDefault("02")),
            Serial = NotEmpty(ais.GetValueOrDefault("21")), Lot = NotEmpty(ais.GetValueOrDefault("10")),
            Expiry = Cy("17"), BestBefore = Cy("15"), ProducedAt = Cy("11"),
            NetWeightKg = nwKey is null ? null : long.Parse(ais[nwKey], CultureInfo.InvariantCulture) / Math.Pow(10, nwKey[3] - '0'),
            Count = count is null ? null : long.Parse(count, CultureInfo.InvariantCulture),
            Mrp = NotEmpty(ais.GetValueOrDefault("8005")),
            Ais = ais,
            MarkingFormat = !markingKind ? null : ais.ContainsKey("8005") ? "tobacco-block" : ais.ContainsKey("91") || ais.ContainsKey("92") ? "full" : "short",
            Crypto = markingKind ? NotEmpty(cryptoG) : null,
            CryptoKey = markingKind ? NotEmpty(ais.GetValueOrDefault("91")) : null,
            Incomplete = markingKind && string.IsNullOrEmpty(cryptoG) ? true : null,
            GsRestored = markingKind && restored ? true : null,
        };

        // An impossible date leaves the field null instead of making the whole code invalid.
        string? Cy(string ai) => ais.TryGetValue(ai, out var v) ? Gs1Date(v) : null;
    }

    /// <summary>
    /// Like keeps the kind the code appeared to be, so callers can tell which shape failed.
    /// </summary>
    static ScanClass Invalid(string code, ScanSymbology? sym, ScanKind like, string error)
        => new(ScanKind.Invalid, code) { Symbology = sym, Like = like, Error = error };
    static ScanClass Base(ScanKind kind, string code, ScanSymbology? sym) => new(kind, code) { Symbology = sym };

    /// <summary>
    /// Only tab, LF, CR and space are trimmed; GS and other control characters are left for
    /// Normalize to handle.
    /// </summary>
    public static string TrimEdges(string s) => TrimBy(s, IsEdgeSpace);

    static bool IsEdgeSpace(char c) => c is '\t' or '\n' or '\r' or ' ';
    /// <summary>
    /// Trims a much wider Unicode whitespace set; only ParseFsmMark uses it.
    /// </summary>
    static string JsTrim(string s) => TrimBy(s, c => c is
        '\t' or '\n' or '\v' or '\f' or '\r' or ' ' or '\u00A0' or
        '\u1680' or (>= '\u2000' and <= '\u200A') or '\u2028' or '\u2029' or
        '\u202F' or '\u205F' or '\u3000' or '\uFEFF');
    static string TrimBy(string s, Func<char, bool> sp)
    {
        int a = 0, b = s.Length;
        while (a < b && sp(s[a])) a++;
        while (b > a && sp(s[b - 1])) b--;
        return s[a..b];
    }

    /// <summary>
    /// A key counts as GS when it carries the GS character itself or is Ctrl+] (matched by key or
    /// by physical code). Tab counts unless options turn HidTabIsGs off. Otherwise the key must be
    /// in HidGsKeys, and a null list falls back to F8.
    /// </summary>
    public static bool IsHidGsKey(this HidKey k, HidAssembleOptions? opts = null)
    {
        if (k.Key == "\u001D") return true;
        if (k.Ctrl && (k.Key == "]" || k.Code == "BracketRight")) return true;
        if (k.Key == "Tab") return opts?.HidTabIsGs ?? true;
        return (opts?.HidGsKeys ?? ["F8"]).Contains(k.Key);
    }

    /// <summary>
    /// Named keys such as "Shift" fail this test, while a single BMP character or one surrogate
    /// pair passes.
    /// </summary>
    public static bool IsSingleCodePoint(this string s) =>
        s.Length == 1 ? !char.IsSurrogate(s[0]) : s.Length == 2 && char.IsSurrogatePair(s[0], s[1]);

    /// <summary>
    /// Stops at the first Enter. GS keys become the GS character, and Ctrl or Alt combinations and
    /// named keys are dropped.
    /// </summary>
    public static string HidKeysToRaw(IEnumerable<HidKey> keys, HidAssembleOptions? opts = null)
    {
        var sb = new StringBuilder();
        foreach (var k in keys)
        {
            if (k.Key == "Enter") break;
            if (IsHidGsKey(k, opts)) sb.Append('\u001D');
            else if (!k.Ctrl && !k.Alt && IsSingleCodePoint(k.Key)) sb.Append(k.Key);
        }
        return sb.ToString();
    }

    /// <summary>
    /// The rightmost body digit gets weight 3, with weights alternating leftwards. Body "1" sums to
    /// 3 and gives check digit (10 - 3) % 10 = 7. Callers must pass digits only.
    /// </summary>
    public static string Gs1CheckDigit(string body)
    {
        var sum = 0;
        for (var i = 0; i < body.Length; i++)
        {
            var d = body[body.Length - 1 - i] - '0';
            sum += i % 2 == 0 ? d * 3 : d;
        }
        return ((10 - sum % 10) % 10).ToString(CultureInfo.InvariantCulture);
    }

    public static bool AllDigits(string s) => s.Length > 0 && s.All(c => c is >= '0' and <= '9');
    /// <summary>
    /// Requires a body of at least one digit plus the check digit; "17" passes.
    /// </summary>
    public static bool Gs1CheckValid(string code)
        => code.Length >= 2 && AllDigits(code) && Gs1CheckDigit(code[..^1]) == code[^1].ToString();

    /// <summary>
    /// Example: "01234565" has last data digit 6, so it takes the default branch and expands to
    /// "0"+"1234500006"+"5" = "012345000065".
    /// </summary>
    public static string? ExpandUpcE(string code)
    {
        if (!UpcE.IsMatch(code)) return null;
        var ns = code[0];
        var d = code[1..7];
        var x = d[5];
        var body = x switch
        {
            '0' or '1' or '2' => d[..2] + x + "0000" + d[2..5],
            '3' => $"{d[0]}{d[1]}{d[2]}00000{d[3]}{d[4]}",
            '4' => $"{d[0]}{d[1]}{d[2]}{d[3]}00000{d[4]}",
            _ => $"{d[0]}{d[1]}{d[2]}{d[3]}{d[4]}0000{x}",
        };
        return $"{ns}{body}{code[7]}";
    }

    static readonly Dictionary<char, char> RuToUs = BuildRuToUs();
    /// <summary>
    /// RuKeys and UsKeys are paired by position, so both strings must stay aligned, and UsKeys must
    /// be at least as long as RuKeys.
    /// </summary>
    internal const string RuKeys = "ёйцукенгшщзхъфывапролджэячсмитьбю.ЁЙЦУКЕНГШЩЗХЪФЫВАПРОЛДЖЭЯЧСМИТЬБЮ,\"№;:?/";
    internal const string UsKeys = "`qwertyuiop[]asdfghjkl;'zxcvbnm,./~QWERTYUIOP{}ASDFGHJKL:\"ZXCVBNM<>?@#$^&|";

    static Dictionary<char, char> BuildRuToUs()
    {
        var m = new Dictionary<char, char>();
        for (var i = 0; i < RuKeys.Length; i++) m[RuKeys[i]] = UsKeys[i];
        return m;
    }

    /// <summary>
    /// The range covers the basic Cyrillic letters from А to я; ё and Ё lie outside it and are
    /// listed separately.
    /// </summary>
    internal static bool IsCyrillic(char c) => c is >= 'А' and <= 'я' or 'ё' or 'Ё';
    public static bool HasCyrillic(this string s) => s.Any(IsCyrillic);
    /// <summary>
    /// Nothing changes without a Cyrillic letter. Once one is present, punctuation in RuKeys is
    /// also remapped, for example '.' becomes '/'.
    /// </summary>
    public static string FixRuLayout(string s)
    {
        if (!HasCyrillic(s)) return s;
        var sb = new StringBuilder(s.Length);
        foreach (var c in s) sb.Append(RuToUs.TryGetValue(c, out var r) ? r : c);
        return sb.ToString();
    }

    /// <summary>
    /// The order matters: layout repair runs before prefix and suffix matching, and the AIM
    /// identifier is removed only after the scanner prefix is gone.
    /// </summary>
    static (string Str, ScanSymbology? Sym) Normalize(string raw, ScanSymbology? symbology, ScanClassifyOptions opts)
    {
        var s = TrimEdges(raw);
        // A null LayoutFix counts as enabled; only an explicit false turns the repair off.
        if (opts.Source == ScanSource.Hid && opts.LayoutFix != false) s = FixRuLayout(s);
        var p = opts.ScannerPrefix;
        if (!string.IsNullOrEmpty(p) && s.StartsWith(p, StringComparison.Ordinal)) s = s[p.Length..];
        var suf = opts.ScannerSuffix;
        if (!string.IsNullOrEmpty(suf) && s.EndsWith(suf, StringComparison.Ordinal)) s = s[..^suf.Length];
        s = TrimEdges(s);
        // A caller-given symbology other than Unknown wins over any AIM identifier.
        ScanSymbology? sym = symbology is { } sbol && sbol != ScanSymbology.Unknown ? sbol : null;
        // A recognized AIM identifier is always stripped, even when it only confirms or
        // contradicts the given symbology.
        if (s.Length >= 3 && Aim.TryGetValue(s[..3], out var fromAim)) { s = s[3..]; sym ??= fromAim; }
        // A null GsSubstitutes list falls back to the default set, and empty entries are skipped.
        foreach (var sub in opts.GsSubstitutes ?? ScanContract.DefaultGsSubstitutes)
            if (sub.Length > 0) s = s.Replace(sub, "\u001D", StringComparison.Ordinal);
        // Separators at either edge are dropped, so they never produce empty leading or trailing
        // fields.
        s = s.Trim(Gs);
        return (s, sym);
    }

    static readonly Regex Fsm150 = new(@"^([1-9][0-9]{2}|[0-9]([1-9][0-9]|[0-9][1-9])){2}([1-9][0-9]{7}|[0-9]([1-9][0-9]{6}|[0-9]([1-9][0-9]{5}|[0-9]([1-9][0-9]{4}|[0-9]([1-9][0-9]{3}|[0-9]([1-9][0-9]{2}|[0-9]([1-9][0-9]|[0-9][1-9])))))))(0[1-9]|1[0-2])(1[8-9]|[2-9][0-9])([1-9][0-9]{2}|[0-9]([1-9][0-9]|[0-9][1-9]))[0-9A-Z]{129}\z", Rx);
    static readonly Regex Fsm68 = new(@"^[0-9][0-9][a-zA-Z0-9]{21}[0-9][0-1][0-9][0-3][0-9]{10}[a-zA-Z0-9]{31}\z", Rx);
    static readonly Regex Digits40 = new(@"^[0-9]{40}\z", Rx);

    /// <summary>
    /// The patterns are whole-string shapes tried in order. The result holds the trimmed value and
    /// the name of the shape that matched.
    /// </summary>
    public static (string Value, string Format)? ParseFsmMark(string raw)
    {
        var s = JsTrim(raw);
        if (Fsm150.IsMatch(s)) return (s, "fsm150");
        if (Fsm68.IsMatch(s)) return (s, "fsm68");
        if (Digits40.IsMatch(s)) return (s, "digits40");
        return null;
    }

    public static ScanClass Classify(string raw, ScanSymbology? symbology = default, ScanClassifyOptions? opts = null)
    {
        opts ??= ScanClassifyOptions.Default;
        var (s, sym) = Normalize(raw, symbology, opts);
        // An empty string after normalization is Unknown with an empty code.
        if (s.Length == 0) return Base(ScanKind.Unknown, "", sym);
        var lab = ClassifyLabel(s, sym);
        if (lab is not null) return lab;
        // A null CellPrefixes list means none. The first non-empty prefix that matches decides the
        // outcome, and an empty remainder gives an invalid label.
        foreach (var pr in opts.CellPrefixes ?? [])
            if (pr.Length > 0 && s.StartsWith(pr, StringComparison.Ordinal))
            {
                var code = s[pr.Length..];
                return code.Length > 0 ? Base(ScanKind.Cell, s, sym) with { CellCode = code } : Invalid(s, sym, ScanKind.Cell, "label-format");
            }
        if (s.StartsWith('('))
        {
            if (ParseGs1Bracketed(s) is { } br) return FromGs1(br, sym, false);
            // Text that starts with "(nn)" but fails the bracketed parse is reported as invalid
            // GS1 rather than falling through.
            if (BracketedHead.IsMatch(s)) return Invalid(s, sym, ScanKind.Gs1, "gs1-format");
        }
        var gsSym = IsGs1Symbology(sym);
        // ClassifyDigits returns null for lengths it doesn't handle, and classification then
        // continues.
        if (AllDigits(s) && !gsSym)
            if (ClassifyDigits(s, sym, opts) is { } dig) return dig;
        var flat = s.Replace("\u001D", "", StringComparison.Ordinal);
        // A length of at least 25 leaves seven or more characters after the "01"+GTIN+"21" head.
        // The order of attempts is template, then strict GS1, then a bare incomplete marking.
        if (KmFlat.IsMatch(flat) && flat.Length >= 25)
        {
            if (ParseMarkingTemplate(s) is { } mm) return FromGs1(mm.Fields, sym, mm.Restored);
            if (ParseGs1Strict(s) is { } loose) return FromGs1(loose, sym, false);
            // The regex guarantees that flat[2..16] holds the 14 GTIN digits.
            var gt = flat.Substring(2, 14);
            if (!Gs1CheckValid(gt)) return Invalid(s, sym, ScanKind.Marking, "check-digit");
            return Base(ScanKind.Marking, s, sym) with { Gtin = gt, Incomplete = true };
        }
        var hasGs = s.Contains('\u001D');
        bool starts = Gs1Start.IsMatch(s);
        ScanClass? gsInvalid = null;
        // GS1 parsing is attempted for GS1 symbologies, for text containing GS, and for text
        // starting with 00, 01 or 02 followed by 14 digits.
        if (gsSym || hasGs || starts)
        {
            if (ParseGs1Strict(s) is { } fields)
            {
                var gs1 = FromGs1(fields, sym, false);
                // A failed result is returned immediately only when the symbology or a GS makes
                // GS1 certain; otherwise it waits until the excise and tobacco-pack checks have
                // been tried.
                if ((gs1.Kind != ScanKind.Invalid) | gsSym | hasGs) return gs1;
                gsInvalid = gs1;
            }
        }
        if (ParseFsmMark(s) is { } mk) return Base(ScanKind.Excise, mk.Value, sym) with { ExciseFormat = mk.Format };
        if (ClassifyTobaccoPack(s, sym) is { } tp) return tp;
        if (gsInvalid is not null) return gsInvalid;
        // Here the symbology or a GS marks the text as GS1, yet no parse succeeded.
        if (gsSym || hasGs) return Invalid(s, sym, ScanKind.Gs1, "gs1-format");
        return Base(ScanKind.Unknown, s, sym);
    }

    static ScanClass? ClassifyLabel(string s, ScanSymbology? sym)
    {
        if (s.StartsWith(LabelCell, StringComparison.Ordinal))
        {
            var body = s[LabelCell.Length..];
            var i = body.IndexOf(':');
            // The first colon splits the payload: "TSDC:W1:A:02" gives WhId "W1" and CellCode
            // "A:02". A leading colon leaves the warehouse empty and the label invalid.
            var warehouse = i > 0 ? body[..i] : "";
            var name = i > 0 ? body[(i + 1)..] : "";
            return warehouse.Length > 0 && name.Length > 0
                ? Base(ScanKind.Cell, s, sym) with { WhId = warehouse, CellCode = name }
                : Invalid(s, sym, ScanKind.Cell, "label-format");
        }
        if (s.StartsWith(LabelSession, StringComparison.Ordinal))
        {
            var id = s[LabelSession.Length..];
            return id.Length > 0 ? Base(ScanKind.Session, s, sym) with { SessionId = id }
                : Invalid(s, sym, ScanKind.Session, "label-format");
        }
        if (s.StartsWith(LabelTask, StringComparison.Ordinal))
        {
            var id = s[LabelTask.Length..];
            return id.Length > 0 ? Base(ScanKind.Task, s, sym) with { TaskId = id }
                : Invalid(s, sym, ScanKind.Task, "label-format");
        }
        if (s.StartsWith(LabelPlace, StringComparison.Ordinal))
        {
            var payload = s[LabelPlace.Length..];
            // The last colon splits here: "TSDP:PL:7:12" gives PickListId "PL:7" and PlaceNo 12.
            var i = payload.LastIndexOf(':');
            var pickListId = i > 0 ? payload[..i] : "";
            var n = i > 0 ? payload[(i + 1)..] : "";
            return pickListId.Length > 0 && PlaceNo.IsMatch(n)
                ? Base(ScanKind.Place, s, sym) with { PickListId = pickListId, PlaceNo = int.Parse(n, CultureInfo.InvariantCulture) }
                : Invalid(s, sym, ScanKind.Place, "label-format");
        }
        return null;
    }

    public const string LabelCell = "TSDC:";
    public const string LabelSession = "TSDS:";
    public const string LabelTask = "TSDT:";
    public const string LabelPlace = "TSDP:";

    const string Nz3 = @"([1-9][0-9]{2}|[0-9]([1-9][0-9]|[0-9][1-9]))";
    const string Nz8 = @"([1-9][0-9]{7}|[0-9]([1-9][0-9]{6}|[0-9]([1-9][0-9]{5}|[0-9]([1-9][0-9]{4}|[0-9]([1-9][0-9]{3}|[0-9]([1-9][0-9]{2}|[0-9]([1-9][0-9]|[0-9][1-9])))))))";

    /// <summary>
    /// Accepts 1 to 999999 with no leading zero, so int.Parse can't overflow.
    /// </summary>
    static readonly Regex PlaceNo = new(@"^[1-9][0-9]{0,5}\z", Rx);

    static readonly Regex Gs1Start = new(@"^0[012][0-9]{14}", Rx);

    /// <summary>
    /// Layout of a 13-digit code: a two-digit prefix, PLU in characters 2–6, the value in
    /// characters 7–11, then the check digit. A value of "01250" becomes 1250 grams or minor price
    /// units, depending on WeightMode.
    /// </summary>
    static (string Prefix, string Plu, int ValueMinor, string? Error)? DecodeScale(string code, IReadOnlyList<string> prefixes)
    {
        if (code.Length != 13 || !AllDigits(code)) return null;
        var p = code[..2];
        if (!prefixes.Contains(p)) return null;
        // The check digit is verified before the value, so a bad code reports check-digit even
        // when its value is zero.
        if (!Gs1CheckValid(code)) return (null, null, 0, "check-digit");
        var v = int.Parse(code[7..12], CultureInfo.InvariantCulture);
        if (v == 0) return (null, null, 0, "zero-value");
        return (p, code[2..7], v, null);
    }

    static ScanClass? ClassifyDigits(string s, ScanSymbology? sym, ScanClassifyOptions opts)
    {
        var eanHint = sym is { } v && EanSymbologies.Contains(v);
        ScanClass Bad() => eanHint ? Invalid(s, sym, ScanKind.Ean, "check-digit") : Base(ScanKind.Unknown, s, sym);
        // The GTIN is left-padded to 14 digits: "96385074" becomes "00000096385074".
        ScanClass Ean(string format, string gtin) => Base(ScanKind.Ean, s, sym) with { Format = format, Gtin = gtin.PadLeft(14, '0') };
        switch (s.Length)
        {
            case 13:
                {
                    // A null WeightPrefixes list falls back to all known prefixes. A bad scale
                    // code is reported as invalid Weight even without an EAN hint.
                    var deco = DecodeScale(s, opts.WeightPrefixes ?? ScanContract.WeightPrefixesAll);
                    if (deco is { Error: { } de }) return Invalid(s, sym, ScanKind.Weight, de);
                    if (deco is { } d)
                    {
                        var price = opts.WeightMode == WeightBarcodeMode.Price;
                        return Base(ScanKind.Weight, s, sym) with { Prefix = d.Prefix, Plu = d.Plu, Grams = price ? null : d.ValueMinor, PriceMinor = price ? d.ValueMinor : null };
                    }
                    if (!Gs1CheckValid(s)) return Bad();
                    return Ean("ean13", s);
                }
            case 12: return Gs1CheckValid(s) ? Ean("upca", s) : Bad();
            case 8:
                // The check digit is tested on the 12-digit expansion. A first digit other than 0
                // or 1 can't expand and is reported as a check-digit error.
                if (sym == ScanSymbology.UpcE)
                {
                    var ex = ExpandUpcE(s);
                    return ex is not null && Gs1CheckValid(ex) ? Ean("upce", ex) : Invalid(s, sym, ScanKind.Ean, "check-digit");
                }
                return Gs1CheckValid(s) ? Ean("ean8", s) : Bad();
            case 14: return Gs1CheckValid(s) ? Ean("gtin14", s) : Bad();
            case 18:
                // A bad 18-digit code stays Unknown even with an EAN hint.
                if (!Gs1CheckValid(s)) return Base(ScanKind.Unknown, s, sym);
                return Base(ScanKind.Sscc, s, sym) with { Sscc = s };
        }
        return null;
    }

    /// <summary>
    /// BracketedHead only detects a leading "(nn)"; Classify uses it to turn a failed bracketed
    /// parse into an invalid result.
    /// </summary>
    static readonly Regex BracketedHead = new(@"^\([0-9]{2,4}\)", Rx);
    static readonly Regex KmFlat = new(@"^01[0-9]{14}21", Rx);
    static readonly Regex NetWeight = new(@"^310[0-9]\z", Rx);

    // TOBACCO_PACK 29-char: GTIN(14)+serial(7)+MRP(4)+crypto(4)
    static ScanClass? ClassifyTobaccoPack(string s, ScanSymbology? sym)
    {
        // The first 14 characters must be digits, at least one character must not be, and all must
        // be CSET 82. A GTIN with a bad check digit returns null, so Classify moves on.
        if (s.Length != 29 || !AllDigits(s[..14]) || AllDigits(s) || !IsCset82(s)) return null;
        var gtin = s[..14];
        return Gs1CheckValid(gtin) ? Base(ScanKind.Marking, s, sym) with
        { Gtin = gtin, Serial = s[14..21], MarkingFormat = "tobacco-pack", Crypto = s[25..], Mrp = s[21..25] } : null;
    }
}
