using System.Text.Json.Nodes;

namespace Garvora.Pos.Data;

/// <summary>
/// Документ кассовых точек торговой точки: присутствие устройств, блокировка и вывод
/// из обслуживания.
///
/// Документ <c>pos-registers.json</c> общий для всех устройств торговой точки.
/// Изменения делаются над копией документа; если менять нечего, возвращается исходный объект.
/// </summary>
public static class PosRegisterControl
{
    /// <summary>Как часто опрашивать документ.</summary>
    public static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(30);

    /// <summary>Как часто обновлять время присутствия.</summary>
    private static readonly TimeSpan TouchEvery = TimeSpan.FromMinutes(30);

    /// <summary>Предел числа записей в документе.</summary>
    private const int MaxRegisters = 200;
    /// <summary>
    /// Longer device names are cut to this many characters by CleanName; a name that trims to
    /// nothing is stored as absent.
    /// </summary>
    private const int NameMax = 60;

    public static string Path(string ownerId, string locationId) =>
        $"users/{ownerId}/locations/{locationId}/pos-registers.json";

    public static JsonObject Empty() => new()
    {
        ["v"] = 1,
        ["registers"] = new JsonObject(),
    };

    /// <summary>Текст ключа в объект с картой <c>registers</c>; битое и пустое равно пустому документу.</summary>
    public static JsonObject Parse(string? text)
    {
        // Blank text, malformed JSON and a top-level value that is not an object all fall back to
        // an empty document, so callers never see a parse failure.
        if (string.IsNullOrWhiteSpace(text)) return Empty();
        JsonObject? o;
        try { o = JsonNode.Parse(text) as JsonObject; }
        catch (System.Text.Json.JsonException) { return Empty(); }
        if (o is null) return Empty();
        // A missing or non-object "registers" is replaced, so later code can call AsObject on it
        // without a check.
        if (o["registers"] is not JsonObject) o["registers"] = new JsonObject();
        return o;
    }

    public static string Encode(JsonObject doc, string now)
    {
        // The copy keeps the caller's snapshot untouched while "v" and "updatedAt" are stamped on.
        var o = Copy(doc);
        o["v"] = 1;
        o["updatedAt"] = now;
        return o.ToJsonString();
    }

    /// <summary>Глубокая копия: исходный снимок не меняется.</summary>
    private static JsonObject Copy(JsonObject o) => o.DeepClone().AsObject();

    private static string? Str(JsonObject? o, string key)
    {
        // A non-string value (number, object, array) reads as null, the same as a missing key.
        var s = (o?[key] as JsonValue)?.TryGetValue<string>(out var v) == true ? v : null;
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    private static JsonObject? Entry(JsonObject? doc, string id) =>
        (doc?["registers"] as JsonObject)?[id] as JsonObject;

    /// <summary>Имя без краевых пробелов и не длиннее <see cref="NameMax"/>.</summary>
    private static string? CleanName(string? name)
    {
        var s = name?.Trim() ?? "";
        if (s.Length > NameMax) s = s[..NameMax];
        // An empty result becomes null so Set removes the key rather than storing "".
        return s.Length == 0 ? null : s;
    }

    /// <summary>Состояние точки по снимку; без записи точка активна.</summary>
    public static PosRegisterState State(JsonObject? doc, string deviceId)
    {
        var entry = Entry(doc, deviceId);
        if (entry is null) return PosRegisterState.Active;
        // Retired wins over locked: a retired entry that still carries a lock shows as retired.
        if (Str(entry, "status") == "retired") return PosRegisterState.Retired;
        return Str(entry["lock"] as JsonObject, "id") is not null ? PosRegisterState.Locked : PosRegisterState.Active;
    }

    /// <summary>
    /// Что показывать на точке. Запертая точка, чью блокировку кассир уже подтвердил
    /// (<paramref name="ackLockId"/>), показывается активной.
    /// </summary>
    public static PosRegisterScreen Screen(JsonObject? doc, string deviceId, string? ackLockId)
    {
        var state = State(doc, deviceId);
        var entry = Entry(doc, deviceId);
        if (state == PosRegisterState.Locked)
        {
            var mark = Mark(entry?["lock"] as JsonObject);
            // The acknowledgement hides only the exact lock it was made for; a newer lock with a
            // different id is shown again.
            if (ackLockId is null || mark?.Id != ackLockId)
                return new PosRegisterScreen(state, mark);
            // Эта блокировка уже подтверждена кассиром.
            return new PosRegisterScreen(PosRegisterState.Active);
        }
        return state == PosRegisterState.Retired
            ? new PosRegisterScreen(state, Mark(entry?["retired"] as JsonObject))
            : new PosRegisterScreen(state);
    }

    /// <summary>
    /// Нужно ли обновлять запись точки: её нет, сменились имя, станция или смена,
    /// либо с последнего присутствия прошло <see cref="TouchEvery"/>.
    /// </summary>
    public static bool NeedsTouch(JsonObject? doc, PosRegisterSelf self, DateTimeOffset now)
    {
        var entry = Entry(doc, self.DeviceId);
        if (entry is null) return true;
        // Missing values compare as "", so absent and empty count as unchanged; the name is
        // cleaned first so a long name does not force a write every poll.
        if ((Str(entry, "name") ?? "") != (CleanName(self.DeviceName) ?? "")) return true;
        if ((Str(entry, "stationId") ?? "") != (self.StationId ?? "")) return true;
        if ((Str(entry, "shiftBy") ?? "") != (self.ShiftBy ?? "")) return true;
        // An unparsable or missing lastSeenAt forces a touch; with a 30-minute interval, a
        // 30-second poll writes about once every 60 polls when nothing else changes.
        return !DateTimeOffset.TryParse(Str(entry, "lastSeenAt"), out var last) || now - last >= TouchEvery;
    }

    private static void Set(JsonObject o, string key, string? value)
    {
        // Null or empty removes the key, so clearing a station or shift deletes it from the entry.
        if (string.IsNullOrEmpty(value)) o.Remove(key);
        else o[key] = value;
    }

    /// <summary>Записать присутствие этой точки: время, имя, станцию и смену.</summary>
    public static JsonObject Touch(JsonObject doc, PosRegisterSelf self, string now)
    {
        // Новую запись не заводим поверх предела.
        if (Entry(doc, self.DeviceId) is null
            && (doc["registers"] as JsonObject)?.Count >= MaxRegisters) return doc;
        // Returning the same doc at the limit tells MutateAsync there is nothing to write;
        // existing entries are still updated past the limit.
        var o = Copy(doc);
        var registers = o["registers"]!.AsObject();
        // firstSeenAt is set only when the entry is created and is kept on later touches.
        var entry = Entry(o, self.DeviceId) ?? new JsonObject { ["firstSeenAt"] = now };
        entry["lastSeenAt"] = now;
        Set(entry, "name", CleanName(self.DeviceName));
        Set(entry, "stationId", self.StationId);
        // The shift value is cut to MaxRegisters characters, e.g. a 250-character value keeps its
        // first 200.
        Set(entry, "shiftBy", self.ShiftBy is { Length: > MaxRegisters } s ? s[..MaxRegisters] : self.ShiftBy);
        // An existing entry is already attached to the copy and was changed in place; only a new
        // one needs inserting.
        if (!registers.ContainsKey(self.DeviceId)) registers[self.DeviceId] = entry;
        return o;
    }

    /// <summary>Снять блокировку, если в записи именно она.</summary>
    public static JsonObject Unlock(JsonObject doc, string id, string lockId)
    {
        // A mismatched, missing or absent lock id returns the original doc, so no write follows.
        if (Str(Entry(doc, id)?["lock"] as JsonObject, "id") != lockId) return doc;
        var o = Copy(doc);
        Entry(o, id)!.Remove("lock");
        return o;
    }

    /// <summary>Вернуть выведенную из обслуживания точку в строй.</summary>
    public static JsonObject Return(JsonObject doc, string id)
    {
        // Only a retired entry changes; otherwise the same object comes back and no write happens.
        if (Str(Entry(doc, id), "status") != "retired") return doc;
        var o = Copy(doc);
        var entry = Entry(o, id)!;
        entry.Remove("status");
        entry.Remove("retired");
        return o;
    }

    internal static string? LockIdOf(JsonObject? doc, string id) =>
        Str(Entry(doc, id)?["lock"] as JsonObject, "id");

    internal static PosRegisterMark? Mark(JsonObject? o) =>
        o is null ? null : new PosRegisterMark(Str(o, "id"), Str(o, "at"), Str(o, "byName"), Str(o, "reason"));
}
