/*
 * Reads and writes a salon's appointment data for the company owner. It covers the shared
 * reservations canon, each location's specialist roster and a doctor schedule fetched from the
 * API. Journal loading hands a SalonJournalLoader closures over the owner id, the session user and
 * a local cache, so cache entries are keyed by owner, user and location. The roster is written
 * through env.PutAsync. Reservation creates and updates go out as signals whose target path in the
 * orders bucket comes from SignalTargetPath.
 */
using System.Text.Json.Nodes;
using Garvora.Business.Data;
using Garvora.Core.Models;
using Garvora.Core.Signal;

namespace Garvora.Business.Salon;

/// <summary>
/// Визиты салона: общий канон визитов компании (<c>users/&lt;owner&gt;/reservations.json</c>),
/// ростер специалистов локации (<c>salon.json</c>) и запись изменений визитов через сигналы.
/// </summary>
public sealed class AppointmentsRepository
{
    private readonly BusinessEnv env;
    private readonly ISalonLocalCache cache;

    public AppointmentsRepository(BusinessEnv env, ISalonLocalCache cache)
    {
        this.env = env;
        this.cache = cache;
    }

    /// <summary>Общий канон визитов владельца.</summary>
    public static string ReservationsKey(string owner) => $"users/{owner}/reservations.json";

    /// <summary>Ростер специалистов одной локации (<c>salon.json</c>).</summary>
    public static string SalonKey(string owner, string locId) => $"users/{owner}/locations/{locId}/salon.json";

    /// <summary>Путь записи визита в бакете заказов: <c>DOMAIN/id.rsv.json</c>.</summary>
    public static string SignalTargetPath(string domain, string rsvId) => $"{domain.ToUpperInvariant()}/{rsvId}.rsv.json";

    // Текущий пользователь; при сбое сессии — пустая строка.
    private async Task<string> MeAsync(CancellationToken ct)
    {
        // An empty user makes the owner check in LoadJournalAsync false and leaves an empty user
        // segment in cache keys. Cancellation is not caught and still propagates.
        try { return await env.Sessions.CurrentUserSubAsync(ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException) { return ""; }
    }

    public async Task<DoctorScheduleResult> FetchDoctorScheduleAsync(
        string locationId, string cacheKey, CancellationToken ct = default)
    {
        ApiResponse resp;
        try
        {
            // The request body is text from DoctorSchedule.RequestBody, parsed into a JsonNode.
            // Any exception other than cancellation becomes a Failed result carrying the
            // classified failure name instead of propagating.
            resp = await env.ApiAsync(HttpMethod.Post, "/pms/guests/list",
                JsonNode.Parse(DoctorSchedule.RequestBody(locationId)), ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return new DoctorScheduleResult.Failed(Garvora.Core.Support.UserFailures.Classify(e).ToString());
        }

        // Parsing uses both the HTTP status and the body. Only an Ok result stores the raw body
        // under cacheKey, and peekSchedule later re-parses that body with status 200.
        var parsed = DoctorSchedule.Parse(resp.Status, resp.Body);
        if (parsed is DoctorScheduleResult.Ok)
        {
            // Кэшируем только удачный ответ.
            cache.Put(cacheKey, resp.Body);
        }
        return parsed;
    }

    public async Task LoadJournalAsync(
        string locationId, Action<SalonJournal> emit, CancellationToken ct = default)
    {
        var owner = await env.OwnerIdAsync(ct).ConfigureAwait(false);
        var me = await MeAsync(ct).ConfigureAwait(false);

        // For example, owner "o1", user "u2" and location "L3" give
        // "salon-doctor-schedule/o1/u2/L3". Fetch writes and peek reads both use this function, so
        // they hit the same cache entry.
        string DayKey(string loc) => $"salon-doctor-schedule/{owner}/{me}/{loc}";

        // Лоадер получает доступ к данным через замыкания.
        var modeKey = "salon-journal-mode/" + owner + "/" + me;
        var canonKey = ReservationsKey(owner);
        // isOwner is true only when the session user is non-empty and equals the owner id. The
        // journal mode is stored as the enum name under modeKey, and a missing or unparseable
        // value reads back as null.
        var loader = new SalonJournalLoader(
            isOwner: _ => Task.FromResult(me.Length > 0 && me == owner),
            readCanon: async ct2 => await env.ReadOrNullAsync(canonKey, ct2),
            peekCanon: () => env.Storage.PeekText(env.DataBucket, canonKey),
            fetchSchedule: (loc, ct2) => FetchDoctorScheduleAsync(loc, DayKey(loc), ct2),
            peekSchedule: loc =>
            {
                var raw = cache.Peek(DayKey(loc));
                // A cached body that no longer parses as Ok yields null, just as an empty cache
                // does.
                return raw is null ? null : DoctorSchedule.Parse(200, raw) as DoctorScheduleResult.Ok;
            },
            rememberedMode: () => Enum.TryParse<JournalMode>(cache.Peek(modeKey), out var m) ? m : null,
            rememberMode: m => cache.Put(modeKey, m.ToString()));

        await loader.LoadAsync(locationId, emit, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Ростер специалистов локации из <c>salon.json</c>: сначала сохранённый снимок, затем свежий.
    /// </summary>
    public async Task LoadRosterAsync(
        string locationId, Action<Snapshot<IReadOnlyList<SalonSpecialist>>> emit, CancellationToken ct = default)
    {
        var owner = await env.OwnerIdAsync(ct).ConfigureAwait(false);
        // SalonKey(owner, locationId) is read through ReadSwrAsync, so emit may be called first
        // with a saved snapshot and then with fresh data.
        await env.ReadSwrAsync(
            SalonKey(owner, locationId), SalonRules.ParseRoster, emit, ct).ConfigureAwait(false);
    }

    /// <summary>Сохраняет ростер специалистов локации.</summary>
    public async Task<SignalResult> SaveRosterAsync(
        string locationId, IReadOnlyList<SalonSpecialist> specialists, CancellationToken ct = default)
    {
        var owner = await env.OwnerIdAsync(ct).ConfigureAwait(false);

        // The roster file is stamped with the current time. The write is tagged
        // "salon.roster.save" with the key "salon-roster:" plus the location id.
        return await env.PutAsync(SalonKey(owner, locationId),
            SalonRules.RosterFile(specialists, env.NowIso()),
            "salon.roster.save", "salon-roster:" + locationId, ct).ConfigureAwait(false);
    }

    /// <summary>Отправляет сигнал с действием над записью визита.</summary>
    private Task<SignalResult> WriteSignalAsync(
        string domain, string rsvId, string action, JsonObject data, string? locationId, CancellationToken ct)
    {
        // For example, domain "spa" and id "r1" target "SPA/r1.rsv.json". The action "create"
        // gives the kind "reservation.create" and the key "reservation:r1".
        return env.Signals.SubmitAsync(new SignalCommand(
            new SignalTarget.Signal(env.Brand.OrdersBucket, SignalTargetPath(domain, rsvId), action),
            "reservation." + action, data, "reservation:" + rsvId, locationId), ct);
    }

    /// <summary>Создание визита — возвращает и собранную запись, и ответ пайплайна.</summary>
    public async Task<(Reservation, SignalResult)> CreateReservationAsync(
        string domain, string locationId, NewReservationInput input, CancellationToken ct = default)
    {
        var nowIso = env.NowIso();
        // A new id is generated and the record built before the signal is sent. The caller gets
        // the record that was sent whatever the signal result is.
        var record = BuildAdminRecord(SalonRules.NewReservationId(), locationId, input, nowIso);
        var result = await WriteSignalAsync(domain, record.Id, "create", record.ToJson(), locationId, ct).ConfigureAwait(false);
        return (record, result);
    }

    /// <summary>
    /// Частичная правка визита: ключи патча копируются, источник помечается как администратор.
    /// </summary>
    public Task<SignalResult> UpdateReservationAsync(
        string domain, string rsvId, JsonObject patch, string? locationId = null, CancellationToken ct = default)
    {
        var p = new JsonObject();
        // Values are deep-cloned because a JsonNode that already has a parent cannot be attached
        // to another object. Cloning also leaves the caller's patch untouched.
        foreach (var (k, v) in patch) p[k] = v?.DeepClone();
        // These keys are written after the copy, so they override any "source" or "updatedAt" that
        // the patch carried.
        p["source"] = "admin"; // подпись источника, хозяин правки — администратор
        p["updatedAt"] = env.NowIso();
        return WriteSignalAsync(domain, rsvId, "update", p, locationId, ct);
    }

    /// <summary>
    /// Собирает запись визита, созданного администратором: статус сразу «confirmed».
    /// </summary>
    public static Reservation BuildAdminRecord(string id, string locationId, NewReservationInput input, string nowIso)
        => new()
        {
            Id = id,
            LocationId = locationId,
            ResourceId = input.ResourceId,
            ServiceItemId = input.ServiceItemId,
            Start = input.Start,
            DurationMinutes = input.DurationMinutes,
            PartySize = input.PartySize,
            Name = input.Name.Trim(),
            Phone = string.IsNullOrWhiteSpace(input.Phone) ? null : input.Phone.Trim(),
            Comment = string.IsNullOrWhiteSpace(input.Comment) ? null : input.Comment.Trim(),
            Status = "confirmed",
            Source = "admin",
            CreatedAt = nowIso,
            UpdatedAt = nowIso,
        };
}
