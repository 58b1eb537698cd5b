namespace Garvora.Voice;

/// <summary>Нечёткое сравнение имён.
/// Нормализация: нижний регистр и снятие диакритики.
/// Совпадение — вхождение строки или слова либо расстояние Левенштейна не больше 2 для слов от 4 символов.
/// </summary>
public static class VoiceFuzzy
{
    /// <summary>Нижний регистр без диакритических знаков, без крайних пробелов.</summary>
    public static string Normalize(string s)
    {
        // FormD splits accented letters into base plus mark, so dropping NonSpacingMark turns "é"
        // into "e".
        var lower = s.ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(lower.Length);
        foreach (var c in lower) if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString().Trim();
    }

    static readonly System.Text.RegularExpressions.Regex NonWord = new(@"[^\p{L}\p{N}]+", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>Нормализованные слова строки.</summary>
    static string[] Tokens(string s) => NonWord.Split(Normalize(s)).Where(t => t.Length > 0).ToArray();

    /// <summary>1) одна нормализованная строка содержит другую; 2) пословно: одно слово содержит другое или,
    /// при длине обоих от 4 символов, расстояние Левенштейна между ними не больше 2.</summary>
    public static bool NameMatches(string candidate, string query)
    {
        var c = Normalize(candidate);
        var q = Normalize(query);
        if (c.Length == 0 || q.Length == 0) return false;
        // Plain containment is checked first; an empty side never matches, so a blank query
        // matches nothing.
        if (c.Contains(q) || q.Contains(c)) return true;
        var cTokens = Tokens(candidate);
        foreach (var qt in Tokens(query))
            foreach (var ct in cTokens)
            {
                if (ct.Contains(qt) || qt.Contains(ct)) return true;
                // The length floor of 4 keeps short words from matching loosely; "пиво" and "пива"
                // differ by 1 and match.
                if (qt.Length >= 4 && ct.Length >= 4 && Levenshtein(qt, ct, max: 2) <= 2) return true;
            }
        return false;
    }

    /// <summary>Расстояние Левенштейна построчно, в двух строках памяти; при превышении <paramref name="max" /> — досрочный выход.</summary>
    public static int Levenshtein(string a, string b, int max = int.MaxValue)
    {
        if (a == b) return 0;
        if (a.Length == 0) return b.Length;
        if (b.Length == 0) return a.Length;
        var prev = new int[b.Length + 1];
        var cur = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) prev[j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            var rowMin = cur[0];
            for (var j = 1; j <= b.Length; j++)
            {
                var sub = a[i - 1] == b[j - 1] ? 0 : 1;
                cur[j] = Math.Min(Math.Min(prev[j] + 1, cur[j - 1] + 1), prev[j - 1] + sub);
                if (cur[j] < rowMin) rowMin = cur[j];
            }
            // Each cell is at least the smallest value in the row above, so once the row minimum
            // passes max the result can only be larger.
            if (rowMin > max) return max + 1; // дальше строка только растет
            (prev, cur) = (cur, prev);
        }
        return prev[b.Length];
    }
}
