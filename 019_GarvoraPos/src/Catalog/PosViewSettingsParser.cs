/*
 * Turns the raw JSON of an outlet's POS settings and the owner's KDS settings into one
 * PosViewSettings, falling back to defaults field by field instead of failing. The parser reads
 * appearance, flags, theme and layout from the POS text and coursing from the KDS text. The
 * repository finds the owner id, gets the outlet file (or the owner-level legacy file) and the KDS
 * file, either from cache (PeekAsync) or by download (FetchAsync), and Combine merges the two
 * parses. Malformed or blank JSON never throws; it yields defaults.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Session;
using Garvora.Core.Storage;
using Garvora.Core.Telemetry;
using Garvora.Orders.Bill;
using Garvora.Orders.Logic;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Catalog;

/// <summary>
/// pos-settings / kds-settings 的寬容 JSON 解析。</summary>
public static class PosViewSettingsParser
{
    /// <summary>
    /// 寬容解析：壞/缺 → defaults（永遠不打攪 POS）；逐欄 type-check（壞 bool 跳過、
    /// staleBillHours 走 <c>PosStaleBills.HoursOf</c> 夾定義區）。
    /// </summary>
    public static PosViewSettings ParseAppearance(string? raw)
    {
        // root is null for blank, unparseable or non-object text, and every field below then takes
        // its default.
        var root = ObjectOrNull(raw);
        // screenLayout is read before the appearance check, so a file with a layout but no
        // appearance object still keeps its layout.
        var parsedLayout = PosScreenLayouts.Sanitize(root?["screenLayout"]);
        if (root?["appearance"] is not JsonObject a) return new PosViewSettings { ScreenLayout = parsedLayout };
        // d supplies the fallback values. A wrong-typed entry such as "showOrderNote": "yes" makes
        // Bool return null, so the default true is kept.
        var d = new PosViewSettings();
        var s = new PosViewSettings
        {
            ScreenLayout = parsedLayout,
            ScreenFlags = PosScreenFlags.Of(a),
            ScreenTheme = PosScreenTheme.Of(a),
            ShowGuestCount = Bool(a, "showGuestCount") ?? d.ShowGuestCount,
            ShowCodeNumpad = Bool(a, "showCodeNumpad") ?? d.ShowCodeNumpad,
            ShowGuestAssign = Bool(a, "showGuestAssign") ?? d.ShowGuestAssign,
            ShowLineNotes = Bool(a, "showLineNotes") ?? d.ShowLineNotes,
            ShowOrderNote = Bool(a, "showOrderNote") ?? d.ShowOrderNote,
            ShowOrderTypeToggle = Bool(a, "showOrderTypeToggle") ?? d.ShowOrderTypeToggle,
            ReaderTip = new ReaderTipSettings(
                TerminalTipping.Of(a["terminalTipping"]),
                Bool(a, "terminalTipCustom") ?? d.ReaderTip.CustomAmount),
            StaleBillHours = PosStaleBills.HoursOf(a["staleBillHours"]),
            PrecheckBillCode = Bool(a, "precheckBillCode") == true,
            ReceiptSecondLanguage = ReceiptLang.Sanitize(a["receiptSecondLanguage"] is JsonValue jsl
                                                          && jsl.TryGetValue<string>(out var sl) ? sl : null),
            DeviceLogsMinutes = DeviceLogsMinutes(a["deviceLogsMinutes"]),
        };
        // Screen is left at PosScreenView.None here; only ForDevice fills it in from the layout.
        return s;
    }

    /// <summary>
    /// 寬容解析 coursing.*：壞/缺 → defaults（多課關）。詳見 <see cref="CoursingSettings"/>。
    /// </summary>
    public static CoursingSettings ParseCoursing(string? raw)
    {
        // A missing or non-object coursing key gives the disabled default with three empty course
        // names.
        if (ObjectOrNull(raw)?["coursing"] is not JsonObject c) return new CoursingSettings();
        var d = new CoursingSettings();
        // At most MaxCourses entries are kept. A non-string entry becomes "" so later names keep
        // their positions, and strings are trimmed and cut to 40 chars. A non-array value keeps
        // the default three empty names.
        var names = c["courseNames"] is JsonArray arr
            ? arr.Take(CoursingSettings.MaxCourses)
                .Select(n => n is JsonValue v && v.GetValueKind() == JsonValueKind.String
                    ? Truncate(v.GetValue<string>().Trim(), 40) : "")
                .ToList()
            : (IReadOnlyList<string>)d.CourseNames;
        // categoryId→課：值四捨五入，非數值或課外值丟棄
        var dict = new Dictionary<string, int>(StringComparer.Ordinal);
        // Rounding is Floor(x + 0.5): 2.5 gives 3 and 1.4 gives 1. A result of 0.4 → 0 or 7 falls
        // outside 1..MaxCourses and is dropped, and so are empty category keys.
        if (c["courseDefaults"] is JsonObject byCat)
            foreach (var (cat, v) in byCat)
                if (cat.Length > 0 && v is JsonValue cv && cv.GetValueKind() == JsonValueKind.Number &&
                    (int)Math.Floor(cv.GetValue<double>() + 0.5) is var idx &&
                    idx >= 1 && idx <= CoursingSettings.MaxCourses)
                    dict[cat] = idx;
        // A non-boolean enabled falls back to false, so coursing stays off.
        return new CoursingSettings
        {
            Enabled = Bool(c, "enabled") ?? d.Enabled,
            CourseNames = names,
            CourseDefaults = dict,
            HoldRemindMin = CourseHold.SanitizeRemindMin(c["holdRemindMin"])
        };
    }

    /// <summary>整數 0–100000 交 <c>DeviceLogsLogic.SanitizeMinutes</c>；
    /// 其餘（負數/小數/過大/非 number）→ 0。</summary>
    public static int DeviceLogsMinutes(JsonNode? v) =>
        v is JsonValue jv && jv.GetValueKind() == JsonValueKind.Number
        && jv.GetValue<double>() is { } d && d == Math.Floor(d) && d >= 0 && d <= 100_000
            ? DeviceLogsLogic.SanitizeMinutes((int)d) : 0;

    /// <summary>
    /// Length is counted in UTF-16 chars, so a cut can split a surrogate pair.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max];

    private static JsonObject? ObjectOrNull(string? raw)
    {
        // Blank text skips the parse entirely.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Valid JSON that is not an object, such as an array, also yields null. Only JsonException
        // is caught.
        try { return JsonNode.Parse(raw) as JsonObject; } catch (JsonException) { return null; }
    }

    /// <summary>
    /// Only JSON true/false count. The string "true" or the number 1 gives null, so callers use
    /// their default.
    /// </summary>
    private static bool? Bool(JsonObject o, string key) => o[key] is JsonValue v
        ? v.GetValueKind() switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null }
        : null;
}

/// <summary>
/// 讀 outlet 的 POS 設定（pos-settings.json）與 owner 層 kds-settings.json。
/// </summary>
public sealed class PosViewSettingsRepository
{
    public PosViewSettingsRepository(IS3Storing storage, ISessionProviding sessions)
    {
        _storage = storage; _sessions = sessions;
    }

    /// <summary>outlet 層設定檔路徑。</summary>
    public static string LocationPath(string ownerId, string locationId)
        => $"users/{ownerId}/locations/{locationId}/pos-settings.json";

    /// <summary>Legacy path；fetch 總是先試 location path，沒有就 fallback。</summary>
    public static string OwnerPath(string ownerId) => $"users/{ownerId}/pos-settings.json";

    /// <summary>KDS 設定檔（owner 層）；coursing 由此讀。</summary>
    public static string KdsPath(string ownerId) => $"users/{ownerId}/kds-settings.json";

    /// <summary>
    /// The bucket is read from the current session's brand on every access, not fixed at
    /// construction.
    /// </summary>
    private string Bucket => _sessions.Brand.DataBucket;
    private readonly IS3Storing _storage;
    private readonly ISessionProviding _sessions;

    /// <summary>
    /// Any failure other than cancellation yields null, and both public reads then return null.
    /// </summary>
    private async Task<string?> OwnerAsync(CancellationToken ct)
    { try { return await _sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false); } catch (Exception e) when (e is not OperationCanceledException) { return null; } }

    /// <summary>只讀快取版（<c>PeekText</c>）；設定檔與 KDS 檔皆無 → null。</summary>
    public async Task<PosViewSettings?> PeekAsync(string locationId, CancellationToken ct = default)
    {
        var owner = await OwnerAsync(ct).ConfigureAwait(false);
        if (owner is null) return null;
        // The legacy owner file is peeked only when the location file is absent from the cache.
        var loc = PeekText(LocationPath(owner, locationId)) ?? PeekText(OwnerPath(owner));
        var kds = PeekText(KdsPath(owner));
        // When only one file is cached, the missing side parses to defaults.
        return loc is null && kds is null ? null : Combine(loc, kds);
    }

    /// <summary>下載：<c>LocationPath → OwnerPath(legacy)</c>，再加 KDS 檔。
    /// 全無且 location 讀取是真正的失敗 → null；否則 defaults。</summary>
    public async Task<PosViewSettings?> FetchAsync(string locationId, CancellationToken ct = default)
    {
        var owner = await OwnerAsync(ct).ConfigureAwait(false);
        if (owner is null) return null;
        // locError is kept so a real read failure can be told apart from a missing file.
        var (raw, locError) = await TryDownloadAsync(LocationPath(owner, locationId), ct).ConfigureAwait(false);
        // Errors from the legacy fallback are discarded; only the location error matters below.
        var pos = raw ?? (await TryDownloadAsync(OwnerPath(owner), ct).ConfigureAwait(false)).Text;
        var kds = (await TryDownloadAsync(KdsPath(owner), ct).ConfigureAwait(false)).Text;
        // Example: both files missing and the location read failed with NotFound → defaults are
        // returned. If the location read failed any other way and nothing else was found → null.
        if (pos is null && kds is null && locError is not null
            && StorageReadFailures.Classify(locError) != StorageReadFailure.NotFound)
            return null;
        return Combine(pos, kds);
    }

    /// <summary>
    /// OperationCanceledException is rethrown only when ct itself is cancelled. Other
    /// cancellations, such as a timeout, are returned as errors.
    /// </summary>
    private async Task<(string? Text, Exception? Error)> TryDownloadAsync(string key, CancellationToken ct)
    {
        try { return (await _storage.DownloadTextAsync(Bucket, key, ct).ConfigureAwait(false), null); }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        { return (null, e); }
    }

    /// <summary>快取同步讀；任何例外 → null。</summary>
    private string? PeekText(string key)
    {
        // Any cache exception is treated as the file being absent.
        try { return _storage.PeekText(Bucket, key); } catch (Exception) { return null; }
    }

    /// <summary>appearance 取自 pos 設定檔，coursing 取自 KDS 設定檔。</summary>
    private static PosViewSettings Combine(string? pos, string? kds)
        => PosViewSettingsParser.ParseAppearance(pos) with { Coursing = PosViewSettingsParser.ParseCoursing(kds) };
}
