namespace Garvora.Pos.ShiftTasks;

using System.Text.Json.Nodes;
using Garvora.Pos.Catalog;
using Garvora.Pos.Taking;

/// <summary>
/// Aufgaben des Standorts als Tagesliste: was im Lager zu tun ist, Fahrzeug
/// laden, Stand räumen, Nachrüsten.
///
/// Der Endpunkt ist der Backoffice-`cash-shift`: `tasks_get` liest das Board
/// des Standorts, `task_update` ändert den Status einer Aufgabe.
/// </summary>
public static class PosShiftTasks
{
    /// <summary>Pfad hinter dem Endpunkt.</summary>
    public const string Path = "/cash-shift";

    /// <summary>Die Kachel läuft nur, wo der Endpunkt läuft.</summary>
    public static bool ChipShown(PosViewSettings v) => PosPcCommands.Shown(v, "shiftTasks", false);

    /// <summary>Der Lesezug für das Board eines Standorts.</summary>
    public static JsonObject TasksGetBody(string locationId) => new()
    {
        ["action"] = "tasks_get",
        ["locationId"] = locationId,
    };

    /// <summary>
    /// Der Schreibzug für den Status. Der Klient schickt den neuen Status; nur
    /// das Backoffice prüft, was er wert ist.
    /// </summary>
    public static JsonObject StatusBody(string locationId, string taskId, string status) => new()
    {
        ["action"] = "task_update",
        ["locationId"] = locationId,
        ["taskId"] = taskId,
        ["patch"] = new JsonObject { ["status"] = status },
    };

    /// <summary>Reißt ein vollständiges Board aus dem Umschlag; null ohne Umschlag, leer ohne Board.</summary>
    public static ShiftTaskBoard? BoardOf(JsonObject? envelope)
    {
        if (envelope is null) return null;
        // A missing board gives an empty board, not null.
        if (envelope["board"] is not JsonObject b) return new ShiftTaskBoard();

        return new ShiftTaskBoard
        {
            LocationId = Str(b, "locationId") ?? "",
            UpdatedAt = Str(b, "updatedAt") ?? "",
            Tags = [.. Objects(b["tags"]).Select(t => new ShiftTaskTag(Str(t, "id") ?? "", Str(t, "name") ?? "", Str(t, "color") ?? ""))],
            Tasks = [.. Objects(b["tasks"]).Select(TaskOf)],
        };
    }

    private static ShiftTaskItem TaskOf(JsonObject t)
    {
        // Missing fields become empty text, the status "open" and the priority "normal". sortOrder
        // is read as a number and truncated, so 2.9 becomes 2.
        var item = new ShiftTaskItem
        {
            Id = Str(t, "id") ?? "",
            Title = Str(t, "title") ?? "",
            Note = Str(t, "note") ?? "",
            Tags = t["tags"] is JsonArray tgs
                ? [.. tgs.OfType<JsonValue>().Select(v => v.TryGetValue<string>(out var s) ? s : null).OfType<string>()]
                : [],
            Status = Str(t, "status") ?? "open",
            Priority = Str(t, "priority") ?? "normal",
            DueDate = Str(t, "dueDate") ?? "",
            SortOrder = t["sortOrder"] is JsonValue sv && sv.TryGetValue<double>(out var o) ? (int)o : 0,
            DoneBy = t["doneBy"] is JsonObject db
                ? new ShiftTaskUser(Str(db, "sub") ?? "", Str(db, "name") ?? "") : null,
            DoneAt = Str(t, "doneAt") ?? "",
            BlockedNote = t["blockedBy"] is JsonObject bl ? Str(bl, "note") ?? "" : null,
        };
        // Any one of the three required flags is enough. Values that are not booleans count as
        // false.
        item = item with { DoneNeedsMore = t["doneRequires"] is JsonObject dr
            && (Flag(dr, "photo") || Flag(dr, "note") || Flag(dr, "subtasks")) };
        return item;
    }

    /// <summary>
    /// A value that is not an array yields nothing, and entries in an array that are not objects
    /// are skipped.
    /// </summary>
    private static IEnumerable<JsonObject> Objects(JsonNode? n) =>
        n is JsonArray a ? a.OfType<JsonObject>() : [];

    /// <summary>
    /// Values that are not strings, such as a numeric id, are read as null, and callers then fall
    /// back to their default.
    /// </summary>
    private static string? Str(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static bool Flag(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>Das Fälligkeitsdatum als Datum; ungültiger Text ist kein Datum.</summary>
    public static DateOnly? DueOf(string dueDate)
        => string.IsNullOrWhiteSpace(dueDate)
            || !DateOnly.TryParseExact(
                dueDate.Trim(), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d)
            ? null
            : d;

    /// <summary>Überfällig: eine Fälligkeit vor heute, und die Aufgabe ist nicht erledigt.</summary>
    public static bool IsOverdue(ShiftTaskItem t, DateOnly today)
        => !t.IsDone && DueOf(t.DueDate) is { } due && due < today;

    /// <summary>
    /// Die Tagesliste: was heute offen steht, dazu was heute erledigt wurde
    /// (damit man sieht, dass es erledigt wurde). Überfällige zuerst, dann hohe
    /// Priorität, dann laufende, sonst nach Sortierung; erledigte zuletzt.
    /// </summary>
    public static IReadOnlyList<ShiftTaskItem> Today(ShiftTaskBoard board, DateOnly today, TimeZoneInfo zone)
        => board.Tasks
            .Where(t => !t.IsDone
                ? DueOf(t.DueDate) is not { } due || due <= today
                : DoneOn(t, zone) == today)
            .OrderBy(t => t.IsDone ? 1 : 0)
            .ThenByDescending(t => IsOverdue(t, today))
            .ThenByDescending(t => t.IsHigh)
            .ThenByDescending(t => t.IsDoing)
            .ThenBy(t => t.SortOrder)
            .ToList();

    /// <summary>
    /// The time is converted into the stand's zone before the date is taken. For example, 23:30 UTC
    /// in a zone two hours ahead is 01:30, which counts for the following day.
    /// </summary>
    private static DateOnly? DoneOn(ShiftTaskItem t, TimeZoneInfo zone)
        => DateTimeOffset.TryParse(t.DoneAt,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var at)
            ? DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(at, zone).DateTime)
            : null;

    /// <summary>Die Zahl am Chip: was heute noch offen ist.</summary>
    public static int OpenCount(ShiftTaskBoard? board, DateOnly today, TimeZoneInfo zone)
        => board is null ? 0 : Today(board, today, zone).Count(t => !t.IsDone);

    /// <summary>Der Status nach einer Berührung: nicht erledigt wird erledigt, erledigt wird wieder offen.</summary>
    public static string Toggled(ShiftTaskItem t)
        => !t.IsDone ? "done" : "open";

    /// <summary>Die Marken einer Aufgabe aus dem Katalog des Boards, in der Reihenfolge der Aufgabe.</summary>
    public static IReadOnlyList<ShiftTaskTag> TagsOf(ShiftTaskItem t, IReadOnlyList<ShiftTaskTag> catalogue)
        => t.Tags.Select(id => catalogue.FirstOrDefault(c => c.Id == id))
            .OfType<ShiftTaskTag>().ToList();

    /// <summary>Uhrzeit der Erledigung am Stand; ohne Zeitstempel leer.</summary>
    public static string? DoneTime(ShiftTaskItem t, TimeZoneInfo zone)
        => DateTimeOffset.TryParse(t.DoneAt,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var at)
            ? TimeZoneInfo.ConvertTime(at, zone)
                .ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)
            : null;
}

/// <summary>
/// Der Klient gegen den <c>cash-shift</c>-Endpunkt des Backoffice.
/// </summary>
public sealed class PosShiftTasksClient
{
    private readonly Money.MoneyPost _post;

    /// <summary>Verdrahtet auf denselben Tresen wie die übrigen Geldbewegungen.</summary>
    public PosShiftTasksClient(Money.MoneyPost post) => _post = post;

    /// <summary>Liest das Board des Standorts.</summary>
    public Task<ShiftTasksReply> GetAsync(
        string locationId, CancellationToken ct = default)
        => CallAsync(PosShiftTasks.TasksGetBody(locationId), ct);

    /// <summary>Ändert den Status einer Aufgabe am Standort.</summary>
    public Task<ShiftTasksReply> SetStatusAsync(
        string locationId, string taskId, string status, CancellationToken ct = default)
        => CallAsync(PosShiftTasks.StatusBody(locationId, taskId, status), ct);

    private async Task<ShiftTasksReply> CallAsync(
        JsonObject body, CancellationToken ct)
    {
        try
        {
            var env = await _post(PosShiftTasks.Path, body, ct).ConfigureAwait(false);
            var board = PosShiftTasks.BoardOf(env);
            // BoardOf gives null only for a missing envelope. An envelope without a board counts
            // as success with an empty list.
            return board is not null
                ? new ShiftTasksReply(board, ShiftTasksFailure.None, 200, null)
                : ShiftTasksReply.Fail(ShiftTasksFailure.Rejected, 200);
        }
        catch (Orders.Data.StaffApiException ex)
        {
            // Status 0 means no answer arrived. Only this case becomes Offline, which is what lets
            // LoadAsync mark the board as stale.
            return ex.Status switch
            {
                0 => ShiftTasksReply.Fail(ShiftTasksFailure.Offline, 0),
                401 => ShiftTasksReply.Fail(ShiftTasksFailure.Auth, 401, ex.ErrorCode),
                _ => ShiftTasksReply.Fail(ShiftTasksFailure.Rejected, ex.Status, ex.ErrorCode),
            };
        }
        catch (System.Text.Json.JsonException)
        {
            // An unreadable reply counts as rejected, not offline, so the shown board is not
            // marked stale.
            return ShiftTasksReply.Fail(ShiftTasksFailure.Rejected, 0);
        }
    }
}

/// <summary>
/// Dargestellter Stand der Tagesliste: das Board und der Laufzustand. Ein
/// Wert, neu erzeugt bei jedem Übergang.
/// </summary>
public sealed record ShiftTasksUi
{
    /// <summary>Das zuletzt gelesene Board des Standorts; null vor dem ersten Lesen.</summary>
    public ShiftTaskBoard? Board { get; init; }

    /// <summary>Das Board wird gerade gelesen.</summary>
    public bool Loading { get; init; }

    /// <summary>Das Board zeigt den letzten gelesenen Stand, weil der Server aktuell nicht erreichbar ist.</summary>
    public bool Stale { get; init; }

    /// <summary>Gesetzter Grund des letzten Misserfolgs.</summary>
    public ShiftTasksFailure Failure { get; init; }

    /// <summary>Wörtlicher Fehlercode des Backoffice; null ohne Fehlercode.</summary>
    public string? ErrorCode { get; init; }

    /// <summary>Aufgabe, deren Status gerade geschrieben wird; null ohne laufenden Zug.</summary>
    public string? BusyTaskId { get; init; }

    /// <summary>Zeitpunkt (Uhr-Millisekunden) des letzten Stands; 0 vor dem ersten.</summary>
    public long LoadedAtMs { get; init; }
}

/// <summary>
/// Die Tagesliste flächenseitig: liest das Board des Standorts, hält den
/// letzten Stand und schaltet Aufgaben zwischen offen und erledigt um.
/// </summary>
public sealed class PosShiftTasksFlow
{
    /// <summary>Takt der Hintergrundauffrischung, fünf Minuten.</summary>
    public const long ChipRefreshMs = 300_000;

    private readonly PosShiftTasksClient _client;
    private readonly Func<bool> _online;
    private readonly TimeProvider _time;
    private readonly System.Threading.Lock _lock = new();
    private ShiftTasksUi _ui = new();
    private string? _location;

    /// <summary>Verdrahtet den Zug und den Erreichbarkeitsprüfer.</summary>
    public PosShiftTasksFlow(
        PosShiftTasksClient client, Func<bool> online, TimeProvider? time = null)
    {
        _client = client;
        _online = online;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Wird nach jedem Stand aufgerufen.</summary>
    public event Action? Changed;

    /// <summary>Die darzustellende Tagesliste.</summary>
    public ShiftTasksUi Ui { get { lock (_lock) return _ui; } }

    /// <summary>
    /// The function runs under the lock and should only build the new value. Changed fires after
    /// the lock is released.
    /// </summary>
    private void Update(Func<ShiftTasksUi, ShiftTasksUi> f)
    {
        lock (_lock) _ui = f(_ui);
        Changed?.Invoke();
    }

    /// <summary>Die Kachel ist fällig: nie geholt, anderer Standort, oder die Kachel-Uhr ist überschritten. Kein Wire-Zug hier — der läuft über <see cref="LoadAsync"/>.</summary>
    public bool Due(string locationId)
        => _location != locationId
            || (!Ui.Loading && _time.GetUtcNow().ToUnixTimeMilliseconds() - Ui.LoadedAtMs >= ChipRefreshMs);

    /// <summary>Liest das Board des Standorts neu; merkt sich den Standort.</summary>
    public async Task LoadAsync(string locationId)
    {
        if (_location != locationId)
        {
            _location = locationId;
            // A new location starts from an empty state, so the previous location's board, error
            // or busy task never shows under it.
            Update(_ => new ShiftTasksUi());
        }

        // The timestamp is taken before the request, so the next refresh falls due five minutes
        // after the request started.
        var now = _time.GetUtcNow().ToUnixTimeMilliseconds();
        if (!_online())
        {
            // Stale is only set when a board is already shown. LoadedAtMs moves on as well, so Due
            // waits another five minutes before the next attempt.
            Update(u => u with { Stale = u.Board is not null, Failure = ShiftTasksFailure.Offline, LoadedAtMs = now });
            return;
        }

        // While Loading is set, Due reports nothing due from the clock. Only a location change can
        // trigger a load during that time.
        Update(u => u with { Loading = true });
        var r = await _client.GetAsync(locationId).ConfigureAwait(false);
        // A reply for a location that was switched away during the await is dropped, so an old
        // board never replaces the new location's list.
        if (_location != locationId) return;
        // Only an offline failure marks the kept board as stale. Other failures keep the board but
        // show the failure. LoadedAtMs is set either way, so a failing server is asked no more
        // often than the refresh interval.
        Update(u => r.Ok
            ? u with { Board = r.Board, Loading = false, Stale = false, Failure = ShiftTasksFailure.None, ErrorCode = null, LoadedAtMs = now }
            : u with { Loading = false, Stale = u.Board is not null && r.Failure == ShiftTasksFailure.Offline,
                Failure = r.Failure, ErrorCode = r.Error, LoadedAtMs = now });
    }

    /// <summary>
    /// Schaltet die Aufgabe zwischen offen und erledigt um und übernimmt das
    /// zurückgegebene Board. Während eines Zugs tut eine zweite Berührung nichts.
    /// </summary>
    public async Task ToggleAsync(ShiftTaskItem task)
    {
        var u = Ui;
        var loc = _location;
        // The new status is derived from the shown one, which a stale board may no longer match,
        // so stale, offline, busy or gate-refused states send nothing. A second touch during a
        // write is also ignored here.
        if (loc is null || u.BusyTaskId is not null || u.Stale || !_online()
            || Design.Session.PosWriteGate.Current.Refuses(Design.Session.PosWritePoint.Shift, nameof(ToggleAsync)))
            return;

        // The previous message is cleared before the write, so a failure shown afterwards belongs
        // to this touch.
        Update(x => x with { BusyTaskId = task.Id, Failure = ShiftTasksFailure.None, ErrorCode = null });
        var r = await _client.SetStatusAsync(loc, task.Id, PosShiftTasks.Toggled(task)).ConfigureAwait(false);
        // A location switch during the write has already reset the state, including BusyTaskId, so
        // this result is discarded.
        if (_location != loc) return;

        var now = _time.GetUtcNow().ToUnixTimeMilliseconds();
        // On success the returned board replaces the local one and restarts the refresh clock. On
        // failure the board stays as it was.
        Update(x => r.Ok
            ? x with { Board = r.Board, BusyTaskId = null, Stale = false, LoadedAtMs = now }
            : x with { BusyTaskId = null, Failure = r.Failure, ErrorCode = r.Error });
    }

    /// <summary>Quittiert die angezeigte Meldung.</summary>
    public void ClearMessage() => Update(x => x with { Failure = ShiftTasksFailure.None, ErrorCode = null });
}
