/*
 * Loads the journal for one location and hands it to a callback, which may run twice: first with a
 * cached snapshot, then with the fresh result. Owners go straight to the canon read. Other users
 * first see a cached view chosen by the remembered mode. The schedule fetch then decides between
 * doctor and canon mode and stores that choice for the next load. Failures still emit a journal
 * with Error set, backed by cached data where the rules allow.
 */
using System.Text.Json;

namespace Garvora.Business.Salon;

public sealed record SalonJournal(JournalMode Mode, IReadOnlyDictionary<string, Reservation>? Reservations, IReadOnlySet<string>? BusyIds = null, string Sub = "", string? Error = null)
{
    /// <summary>
    /// A null BusyIds argument becomes an empty set, so readers never need a null check.
    /// </summary>
    public IReadOnlySet<string> BusyIds { get; init; } = BusyIds ?? new HashSet<string>();
}

public sealed class SalonJournalLoader
{
    private readonly Func<CancellationToken, Task<bool>> _isOwner;
    private readonly Func<CancellationToken, Task<string?>> _readCanon;
    private readonly Func<string?> _peekCanon;
    private readonly Func<string, CancellationToken, Task<DoctorScheduleResult>> _fetchSchedule;
    private readonly Func<string, DoctorScheduleResult.Ok?> _peekSchedule;
    private readonly Func<JournalMode?> _rememberedMode;
    private readonly Action<JournalMode> _rememberMode;

    public SalonJournalLoader(
        Func<CancellationToken, Task<bool>> isOwner,
        Func<CancellationToken, Task<string?>> readCanon,
        Func<string?> peekCanon,
        Func<string, CancellationToken, Task<DoctorScheduleResult>> fetchSchedule,
        Func<string, DoctorScheduleResult.Ok?> peekSchedule,
        Func<JournalMode?> rememberedMode,
        Action<JournalMode> rememberMode)
    {
        _isOwner = isOwner;
        _readCanon = readCanon;
        _peekCanon = peekCanon;
        _fetchSchedule = fetchSchedule;
        _peekSchedule = peekSchedule;
        _rememberedMode = rememberedMode;
        _rememberMode = rememberMode;
    }

    /// <summary>
    /// emit runs once or twice per call: an optional cached journal first, then exactly one journal
    /// from the fetch or the read.
    /// </summary>
    public async Task LoadAsync(string locationId, Action<SalonJournal> emit, CancellationToken ct = default)
    {
        if (await _isOwner(ct).ConfigureAwait(false))
        {
            await LoadCanonAsync(locationId, emit, peek: true, cacheOnFailure: true, ct).ConfigureAwait(false);
            return;
        }
        var remembered = _rememberedMode();
        SalonJournal? cachedDoctor = null;
        // A cached doctor view is shown only when the remembered mode is Doctor and the peeked
        // schedule itself still has non-full access.
        if (remembered == JournalMode.Doctor && _peekSchedule(locationId) is { } peeked && peeked.Doctor)
        {
            cachedDoctor = DoctorSchedule.JournalOf(peeked, locationId);
            emit(cachedDoctor);
        }
        else if (remembered == JournalMode.Canon && _peekCanon() is { } cachedCanon)
            emit(new SalonJournal(JournalMode.Canon, DoctorSchedule.ParseCanon(cachedCanon, locationId)));
        switch (await _fetchSchedule(locationId, ct).ConfigureAwait(false))
        {
            case DoctorScheduleResult.Ok schedule when schedule.Doctor:
                _rememberMode(JournalMode.Doctor);
                emit(DoctorSchedule.JournalOf(schedule, locationId));
                break;
            // Full access or an unsupported schedule means canon mode. Remembering that makes the
            // next load peek the canon cache instead.
            case DoctorScheduleResult.Ok or DoctorScheduleResult.Unsupported:
                _rememberMode(JournalMode.Canon);
                await LoadCanonAsync(locationId, emit, peek: false, cacheOnFailure: true, ct).ConfigureAwait(false);
                break;
            // A user last seen in doctor mode keeps the doctor view on failure: the cached
            // journal, or an empty one, carries the error instead of switching to canon.
            case DoctorScheduleResult.Failed failed when remembered == JournalMode.Doctor:
                emit((cachedDoctor ?? new SalonJournal(JournalMode.Doctor, new Dictionary<string, Reservation>())) with { Error = failed.Message });
                break;
            case DoctorScheduleResult.Failed:
                // Any other failure falls back to canon. A failed canon read reuses the cached
                // canon only if canon was the remembered mode.
                await LoadCanonAsync(locationId, emit, peek: false, cacheOnFailure: remembered == JournalMode.Canon, ct).ConfigureAwait(false);
                break;
        }
    }

    private async Task LoadCanonAsync(string locationId, Action<SalonJournal> emit, bool peek, bool cacheOnFailure, CancellationToken ct)
    {
        if (peek && _peekCanon() is { } cached)
            emit(new SalonJournal(JournalMode.Canon, DoctorSchedule.ParseCanon(cached, locationId)));
        string? payload;
        try
        {
            payload = await _readCanon(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var fallback = cacheOnFailure ? _peekCanon() : null;
            emit(new SalonJournal(JournalMode.Canon, DoctorSchedule.ParseCanon(fallback, locationId), Error: ex.Message));
            return;
        }
        emit(new SalonJournal(JournalMode.Canon, DoctorSchedule.ParseCanon(payload, locationId)));
    }
}
