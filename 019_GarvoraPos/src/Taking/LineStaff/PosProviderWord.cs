using System.Globalization;

namespace Garvora.Pos.Taking.LineStaff;

/// <summary>
/// Слово для провайдера услуги по отрасли (<c>website.businessType</c>): салон — мастер, образование — преподаватель,
/// услуги и сайты — специалист, по умолчанию — сотрудник.
/// </summary>
public static class PosProviderWord
{
    /// <summary>Слот слова по отрасли; отрасли нет в таблице — «сотрудник».</summary>
    private static readonly IReadOnlyDictionary<string, string> SlotByType = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["beauty"] = "master",
        ["booking_services"] = "specialist", ["professional_services"] = "specialist", ["chat"] = "specialist",
        ["education"] = "teacher", ["blog"] = "specialist", ["corporate_site"] = "specialist", ["widgets"] = "specialist",
    };

    /// <summary>Слова по слотам и языкам.</summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Words = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal)
    {
        ["staffMember"] = new Dictionary<string, string> { ["en"] = "staff member", ["ru"] = "сотрудник", ["ka"] = "თანამშრომელი", ["tr"] = "personel", ["el"] = "υπάλληλος", ["es"] = "empleado", ["pt"] = "funcionário" },
        ["master"] = new Dictionary<string, string> { ["en"] = "specialist", ["ru"] = "мастер", ["ka"] = "სპეციალისტი", ["tr"] = "uzman", ["el"] = "ειδικός", ["es"] = "especialista", ["pt"] = "especialista" },
        ["specialist"] = new Dictionary<string, string> { ["en"] = "specialist", ["ru"] = "специалист", ["ka"] = "სპეციალისტი", ["tr"] = "uzman", ["el"] = "ειδικός", ["es"] = "especialista", ["pt"] = "especialista" },
        ["teacher"] = new Dictionary<string, string> { ["en"] = "teacher", ["ru"] = "преподаватель", ["ka"] = "მასწავლებელი", ["tr"] = "öğretmen", ["el"] = "καθηγητής", ["es"] = "profesor", ["pt"] = "professor" },
    };

    /// <summary>Слово провайдера для отрасли и языка (по первой части локали, незнакомый язык — en) с заглавной
    /// буквы по правилам языка; грузинское слово регистра не имеет и отдаётся как есть.</summary>
    public static string For(string? businessType, string locale)
    {
        // Business type is matched exactly and case-sensitively. Null or unlisted types get the
        // staffMember slot.
        var slot = SlotByType.TryGetValue(businessType ?? "", out var s) ? s : "staffMember";
        // Only the language part is kept: "pt-BR" gives "pt" and "EN_us" gives "en". An empty
        // locale gives "", which then falls back to en.
        var lang = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
        // Every slot has an "en" entry, so the lookup below always succeeds.
        if (!Words[slot].ContainsKey(lang)) lang = "en";
        var word = Words[slot][lang];
        // The length check keeps word[0] from throwing on an empty word.
        if (lang == "ka" || word.Length == 0) return word;
        // Upper-casing uses the language's own culture, so "мастер" becomes "Мастер" under ru.
        var first = char.ToUpper(word[0], CultureInfo.GetCultureInfo(lang));
        return first + word[1..];
    }
}
