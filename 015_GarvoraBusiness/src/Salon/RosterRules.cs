/*
 * Holds salon-side rules and helpers: the default slot length, the reservation statuses that block
 * a slot in the matrix, a repeating colour palette for specialists, random prefixed ids, and JSON
 * converters. ParseLocationRecords reads one location's per-record JSON object into reservations
 * keyed by record key. ParseRoster and RosterFile read and write the roster file's specialists
 * array. The members depend on no shared changing state and can be called in any order.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Business.Data;
using Garvora.Orders.Hall;
namespace Garvora.Business.Salon;
/// <summary>Входные данные новой брони.</summary>
public sealed record NewReservationInput(string Start, int DurationMinutes, int PartySize, string Name,
    string? Phone = null, string? Comment = null, string? ResourceId = null, string? ServiceItemId = null);
public static class SalonRules
{
    public const int DefaultDurationMin = 120;
    /// <summary>Статусы, блокирующие свой слот в матрице.</summary>
    public static readonly IReadOnlySet<string> BlockingStatuses =
        new HashSet<string> { "confirmed", "seated" };
    /// <summary>Палитра цветов специалистов.</summary>
    public static readonly IReadOnlyList<string> SpecialistPalette =
        ["#2563eb", "#db2777", "#16a34a", "#d97706", "#7c3aed", "#0891b2", "#dc2626", "#4f46e5"];
    /// <summary>
    /// The index wraps with modulo, so index 9 in the 8-colour palette gives "#db2777" (9 % 8 = 1).
    /// </summary>
    public static string SpecialistColor(int index) => SpecialistPalette[index % SpecialistPalette.Count];
    private const string Base36 = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    /// <summary>Случайный base36-хвост (криптостойкий генератор).</summary>
    private static string RandomBase36(int n)
    {
        Span<char> s = stackalloc char[n];
        // Each character is drawn uniformly from the 36 digits and uppercase letters by the
        // cryptographic generator.
        for (var i = 0; i < n; i++) s[i] = Base36[RandomNumberGenerator.GetInt32(36)];
        return new string(s);
    }
    /// <summary>
    /// Reservation ids are 12 characters ("RV" plus 10) and specialist ids are 10 ("SP" plus 8);
    /// uniqueness is only probabilistic and is not checked here.
    /// </summary>
    public static string NewReservationId() => "RV" + RandomBase36(10);
    public static string NewSpecialistId() => "SP" + RandomBase36(8);
    // ===================== парсинг данных =====================
    /// <summary>Записи одного локейшена: per-record JSON → <see cref="Reservation"/>
    /// (Id добивается фолбэком к ключу записи). <paramref name="locationOverride"/>, если задан,
    /// заменяет LocationId записи.</summary>
    internal static Dictionary<string, Reservation> ParseLocationRecords(JsonObject? recs, string? locationOverride = null)
    {
        var m = new Dictionary<string, Reservation>();
        if (recs is null) return m;
        foreach (var (key, node) in recs)
        {
            // Entries that are not objects, such as null, arrays or scalars, are skipped and are
            // left out of the result.
            if (node is not JsonObject obj) continue;
            var r = Reservation.Parse(obj);
            // An empty Id falls back to the key, so key "RV1" with Id "" yields Id "RV1"; a
            // non-null override replaces LocationId.
            m[key] = r with
            {
                Id = r.Id.Length == 0 ? key : r.Id,
                LocationId = locationOverride ?? r.LocationId
            };
        }
        return m;
    }
    /// <summary>Парсинг roster-файла: <c>specialists</c>-массив → список, элементы-не-объекты
    /// молча отброшены. Нет объекта или массива → пустой список.</summary>
    public static IReadOnlyList<SalonSpecialist> ParseRoster(string? raw)
    {
        var root = BusinessEnv.ParseObject(raw);
        // A missing root, a missing key or a non-array value all yield an empty list, never null.
        if (root?["specialists"] is not JsonArray a) return Array.Empty<SalonSpecialist>();
        return a.OfType<JsonObject>().Select(SalonSpecialist.Parse).ToList();
    }
    /// <summary>Файл-колонка roster-хранилища:
    /// <c>{version: 1, updatedAt, specialists:[…]}</c>.</summary>
    public static JsonObject RosterFile(IEnumerable<SalonSpecialist> specialists, string updatedAt) => new()
    {
        ["version"] = 1,
        ["updatedAt"] = updatedAt,
        ["specialists"] = Wire.ArrOf(specialists, s => s.ToJson())
    };
}
