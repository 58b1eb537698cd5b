/*
 * Reads and writes a salon's reservation data for the owner: the journal, each master's schedule
 * and the location's roster. Reads go through env helpers and the local cache. LoadJournalAsync
 * wires the owner, the current user, cached schedules and a cached mode into a SalonJournalLoader,
 * which reports results through a callback. Roster saves go through env.PutAsync, while
 * reservation creates and updates are sent as signals built by WriteSignalAsync. The owner id is
 * resolved again on each call, so no state is held between calls beyond the injected env and
 * cache.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using Garvora.Business.Data;
using Garvora.Core.Models;
using Garvora.Core.Signal;

namespace Garvora.Business.Salon;

/// <summary>
/// Журнал записей салона: чтение журнала, расписания мастеров и ростера, а также запись изменений.
/// Всякое мутирование записи уходит сигналом через <c>Signals.SubmitAsync</c>.
/// </summary>
public sealed class AppointmentsRepository(BusinessEnv env, ISalonLocalCache cache)
{
    // ── ключи ───────────────────────────────────────────────────────────

    /// <summary>Канонический журнал записей.</summary>
    public static string ReservationsKey(string owner) => $"users/{owner}/reservations.json";

    /// <summary>Документ <c>/salon.json</c> заведения — там же лежит ростер.</summary>
    public static string SalonKey(string owner, string locId) => $"users/{owner}/locations/{locId}/salon.json";

    /// <summary>Путь цели сигнала для записи.</summary>
    public static string SignalTargetPath(string domain, string rsvId) => $"{domain.ToUpperInvariant()}/{rsvId}.rsv.json";

    /// <summary>
    /// Returns the current user's subject, or an empty string if the lookup throws anything other
    /// than cancellation; cancellation still propagates.
    /// </summary>
    private async Task<string> MeAsync(CancellationToken ct)
    {
        try
        {
            return await env.Sessions.CurrentUserSubAsync(ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // An empty id makes the owner check in LoadJournalAsync false, because that check
            // requires a non-empty id.
            return "";
        }
    }

    public async Task<DoctorScheduleResult> FetchDoctorScheduleAsync(string locationId, string cacheKey, CancellationToken ct = default)
    {
        ApiResponse response;
        try
        {
            // Posts a body built for this location; a thrown transport error becomes a Failed
            // result instead of an exception.
            response = await env.ApiAsync(HttpMethod.Post, "/pms/guests/list",
                JsonNode.Parse(DoctorSchedule.RequestBody(locationId)), ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return new DoctorScheduleResult.Failed(e.Message);
        }
        var result = DoctorSchedule.Parse(response.Status, response.Body);
        // Only a successful parse is cached, so the journal loader can later reparse the cached
        // raw body as status 200.
        if (result is DoctorScheduleResult.Ok) cache.Put(cacheKey, response.Body);
        return result;
    }

    public async Task LoadJournalAsync(string locationId, Action<SalonJournal> emit, CancellationToken ct = default)
    {
        var owner = await env.OwnerIdAsync(ct).ConfigureAwait(false);
        var me = await MeAsync(ct).ConfigureAwait(false);
        // The mode and schedule cache keys include both the owner and the current user, so two
        // users on one device keep separate cached state.
        var modeKey = "salon-journal-mode/" + owner + "/" + me;
        var canonKey = ReservationsKey(owner);

        string ScheduleKey(string loc) => $"salon-doctor-schedule/{owner}/{me}/{loc}";

        // The owner flag is true only when the current user id is non-empty and equals the owner
        // id. The journal is read remotely or peeked from storage, and schedules are fetched live
        // or peeked from the cache. The mode is a cached enum name, or null if it is missing or
        // unparsable.
        var loader = new SalonJournalLoader(
            _ => Task.FromResult(me.Length > 0 && me == owner),
            c => env.ReadOrNullAsync(canonKey, c),
            () => env.Storage.PeekText(env.DataBucket, canonKey),
            (loc, c) => FetchDoctorScheduleAsync(loc, ScheduleKey(loc), c),
            loc => cache.Peek(ScheduleKey(loc)) is { } raw ? DoctorSchedule.Parse(200, raw) as DoctorScheduleResult.Ok : null,
            () => Enum.TryParse<JournalMode>(cache.Peek(modeKey), out var mode) ? mode : (JournalMode?)null,
            m => cache.Put(modeKey, m.ToString()));
        await loader.LoadAsync(locationId, emit, ct).ConfigureAwait(false);
    }

    public async Task LoadRosterAsync(string locationId, Action<Snapshot<IReadOnlyList<SalonSpecialist>>> emit, CancellationToken ct = default)
    {
        var owner = await env.OwnerIdAsync(ct).ConfigureAwait(false);
        await env.ReadSwrAsync<IReadOnlyList<SalonSpecialist>>(SalonKey(owner, locationId), SalonRules.ParseRoster, emit, ct).ConfigureAwait(false);
    }

    public async Task<SignalResult> SaveRosterAsync(string locationId, IReadOnlyList<SalonSpecialist> specialists, CancellationToken ct = default)
    {
        var owner = await env.OwnerIdAsync(ct).ConfigureAwait(false);
        // The roster file is stamped with the current time; the last two arguments are an action
        // name and a per-location key.
        return await env.PutAsync(SalonKey(owner, locationId), SalonRules.RosterFile(specialists, env.NowIso()),
            "salon.roster.save", "salon-roster:" + locationId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Example: domain "spa" and id "r1" target "SPA/r1.rsv.json" in the orders bucket, with action
    /// "reservation.create" and key "reservation:r1".
    /// </summary>
    private Task<SignalResult> WriteSignalAsync(string domain, string rsvId, string action, JsonObject data, string? locationId, CancellationToken ct) =>
        env.Signals.SubmitAsync(new SignalCommand(
            new SignalTarget.Signal(env.Brand.OrdersBucket, SignalTargetPath(domain, rsvId), action),
            "reservation." + action, data, "reservation:" + rsvId, locationId), ct);

    public async Task<(Reservation Record, SignalResult Result)> CreateReservationAsync(string domain, string locationId, NewReservationInput input, CancellationToken ct = default)
    {
        var now = env.NowIso();
        var record = BuildAdminRecord(SalonRules.NewReservationId(), locationId, input, now);
        // The record is built before submitting and is returned alongside the signal result
        // whatever that result is.
        var result = await WriteSignalAsync(domain, record.Id, "create", record.ToJson(), locationId, ct).ConfigureAwait(false);
        return (record, result);
    }

    public Task<SignalResult> UpdateReservationAsync(string domain, string rsvId, JsonObject patch, string? locationId = null, CancellationToken ct = default)
    {
        var data = new JsonObject();
        // Values are deep-cloned because a JsonNode can have only one parent, so the patch is left
        // untouched. source and updatedAt are set after the copy and override any same keys in the
        // patch.
        foreach (var (key, value) in patch) data[key] = value?.DeepClone();
        data["source"] = "admin";
        data["updatedAt"] = env.NowIso();
        return WriteSignalAsync(domain, rsvId, "update", data, locationId, ct);
    }

    /// <summary>
    /// Name is only trimmed, while a blank phone or comment becomes null and a non-blank one is
    /// trimmed. New records start as confirmed with source admin, and their created and updated
    /// times are equal.
    /// </summary>
    public static Reservation BuildAdminRecord(string id, string locationId, NewReservationInput input, string nowIso) => new()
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
