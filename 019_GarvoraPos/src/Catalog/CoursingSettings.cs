/*
 * Turns stored `posView.settings` JSON text into view models: a coursing settings record and the
 * appearance and display fields of PosViewSettings. ObjectOrNull turns the raw text into a root
 * object or null, and both ParseAppearance and ParseCoursing start from it, so blank, malformed or
 * non-object text yields defaults instead of an exception. ParseAppearance builds the top-level
 * fields first, then hands the `appearance` object to FromAppearance, which layers its values over
 * that record with `with`. The Str and Bool helpers read a key only when its JSON kind matches and
 * return null otherwise, so missing or wrongly typed values fall back to defaults.
 */
namespace Garvora.Pos.Catalog;

using System;
using System.Collections.Generic;
using System.Linq;
using Garvora.Orders.Logic;

/// <summary>매장 코스(세트 시차 배식) 설정 — WU/`posView.settings.coursing`.
/// 항상 채워진 구체 record. 끄면(`!Enabled`) 모든 코스 동작은 신호 없음(현재 단일 배식과 동일).</summary>
public sealed record CoursingSettings
{
    /// <summary>
    /// Upper bound for CourseCount; ParseCoursing uses the literal 6 for both the name count and
    /// the allowed default-course range.
    /// </summary>
    public const int MaxCourses = 6;
    public bool Enabled { get; init; }
    /// <summary>
    /// Entries may be blank, and a blank entry means the screen shows its own default name for that
    /// course.
    /// </summary>
    public IReadOnlyList<string> CourseNames { get; init; }
    /// <summary>
    /// Category id to course number; when filled by ParseCoursing every value is 1-6 and keys are
    /// compared case-sensitively.
    /// </summary>
    public IReadOnlyDictionary<string, int> CourseDefaults { get; init; }
    /// <summary>
    /// Sanitized stored value; RemindMin derives the effective figure from it together with
    /// Enabled.
    /// </summary>
    public int? HoldRemindMin { get; init; }
    /// <summary>홀드 슬롯 상한 분( = 보류 만료와 동일 상수). 끄거나 미설정이면 null.</summary>
    public int? RemindMin { get { return CourseHold.RemindMin(Enabled, HoldRemindMin); } }
    /// <summary>수동 설정한 마지막 코스(최대 6).</summary>
    public int CourseCount { get { return Math.Min(MaxCourses, Math.Max(3, Math.Max(CourseNames.Count, CourseDefaults.Count == 0 ? 0 : CourseDefaults.Values.Max()))); } }
    /// <summary>커스텀 코스명(1-6); 미설정이면 null → UI가 기본 "1코스…6코스".</summary>
    public string CustomName(int course)
    {
        // Courses are 1-based, so course 5 with three stored names returns null, as does a name
        // that is blank after trimming.
        if (course >= 1 && course <= CourseNames.Count)
        {
            string n = CourseNames[course - 1].Trim();
            if (n.Length > 0) return n;
        }
        return null;
    }
    /// <summary>카테고리 기본 코스(1-6). 끄면 null.</summary>
    public int? DefaultCourseFor(string categoryId)
    {
        // When enabled, a null or unlisted category falls back to course 1; with defaults
        // {"mains":3}, "mains" gives 3 and "sides" gives 1.
        return Enabled ? (categoryId != null && CourseDefaults.TryGetValue(categoryId, out int v) ? v : 1) : (int?)null;
    }
    /// <summary>내용 비교 — 코스명은 순서대로, 기본 코스는 키별로.</summary>
    public bool Equals(CoursingSettings other)
    {
        // Names are compared in order, while defaults are compared key by key regardless of
        // insertion order; the count check plus every key matching means both maps hold the same
        // set.
        return other is not null && Enabled == other.Enabled && HoldRemindMin == other.HoldRemindMin
            && CourseNames.SequenceEqual(other.CourseNames) && CourseDefaults.Count == other.CourseDefaults.Count
            && CourseDefaults.All(kv => other.CourseDefaults.TryGetValue(kv.Key, out int v) && v == kv.Value);
    }
    public override int GetHashCode()
    {
        // Only the flag and the two counts are hashed, so records that are equal under Equals
        // always hash alike, while records differing only in content may collide.
        return HashCode.Combine(Enabled, CourseNames.Count, CourseDefaults.Count);
    }
    public CoursingSettings()
    {
        // The default is disabled, with three blank course names and no category defaults.
        CourseNames = new string[] { "", "", "" };
        CourseDefaults = new Dictionary<string, int>();
    }
}

/// <summary>`posView.settings` JSON ↔ WU 뷰 모델(`PosViewSettingsWriter`·`PosViewSettingsParser` 미러).</summary>
public static partial class PosViewSettingsParser
{
    /// <summary>파생 `appearance` 하위 객체 JSON → `SiteConfig`에 얹을 필드만.</summary>
    public static PosViewSettings ParseAppearance(string raw)
    {
        // When this is null, every `root?[...]` below is null and each field gets whatever its
        // reader returns for a missing node.
        System.Text.Json.Nodes.JsonObject root = ObjectOrNull(raw);
        System.Text.Json.Nodes.JsonObject appearance = root?["appearance"] as System.Text.Json.Nodes.JsonObject;
        // The first-run state is kept only when it is applied, closed or reverted and a non-empty
        // presetId is present; otherwise it is null.
        System.Text.Json.Nodes.JsonObject firstRun = root?["firstRun"] as System.Text.Json.Nodes.JsonObject;
        // FromAppearance runs last, so appearance values are layered onto the root-level fields
        // already set here.
        return FromAppearance(appearance, new PosViewSettings
        {
            AppearanceJson = appearance == null ? null : appearance.ToJsonString(),
            ScreenLayout = PosScreenLayouts.Sanitize(root?["screenLayout"]),
            Workspaces = PosWorkspaces.Read(root) ?? PosWorkspaceSet.None,
            CustomerScreen = Pos.Display.CustomerScreenSiteSource.Read(root),
            DefaultsRev = PosVerticalDefaults.RevOf(root?["defaultsRev"]),
            FirstRunState = firstRun != null && (Str(firstRun, "state") == "applied" || Str(firstRun, "state") == "closed" || Str(firstRun, "state") == "reverted") && Str(firstRun, "presetId") != null ? Str(firstRun, "state") : null,
            // 화면 변형은 표식 하나라 임의 문자열로 둔다.
            FirstRunVariant = firstRun == null ? null : Str(firstRun, "variant"),
            PrintDocsJson = (root?["printDocs"] as System.Text.Json.Nodes.JsonObject)?.ToJsonString(),
            PrintDocsWorkspaceKeys = (root?["workspaces"] as System.Text.Json.Nodes.JsonObject) is System.Text.Json.Nodes.JsonObject ws
                ? string.Join("\n", ws.Where(kv => kv.Value is System.Text.Json.Nodes.JsonObject && !kv.Key.Contains('\n')).Select(kv => kv.Key)) : null,
            Revision = root == null ? null : Str(root, "updatedAt"),
            Unsupported = string.Join(",", PosSettingsStatus.PcUnsupported(root)),
            QuickMenuTabs = Catalog.PosFavorites.QuickMenuTabs(root?["quickMenuTabs"]),
            QuickTiles = Catalog.PosQuickTiles.Sanitize(root?["quickTiles"]),
            TileOrder = Service.Arrange.PosTileOrder.Read(root?["tileOrder"]),
            CategoryOrder = Service.Arrange.PosCategoryOrder.Read(root?["categoryOrder"]),
        });
    }
    /// <summary>`appearance` 객체의 값들을 <paramref name="onto"/> 위에 얹는다. 없거나 잘못된 키는 기본값.
    /// 없는 appearance는 <paramref name="onto"/> 그대로.</summary>
    public static PosViewSettings FromAppearance(System.Text.Json.Nodes.JsonObject a, PosViewSettings onto)
    {
        // A missing appearance object leaves the record exactly as passed in.
        if (a == null) return onto;
        // A fresh default record supplies the fallback for every key that is absent or not of the
        // expected JSON kind.
        var d = new PosViewSettings();
        // GuestCountSet and GuestAssignSet record whether the key held an actual boolean, so an
        // explicit false can be told apart from an absent key; PrecheckBillCode is true only for
        // JSON true.
        return onto with
        {
            ScreenFlags = PosScreenFlags.Of(a),
            ScreenTheme = PosScreenTheme.Of(a),
            ThemeSource = PosThemeSource.Of(a),
            ShowGuestCount = Bool(a, "showGuestCount") ?? d.ShowGuestCount,
            ShowCodeNumpad = Bool(a, "showCodeNumpad") ?? d.ShowCodeNumpad,
            ShowGuestAssign = Bool(a, "showGuestAssign") ?? d.ShowGuestAssign,
            ShowLineNotes = Bool(a, "showLineNotes") ?? d.ShowLineNotes,
            ShowOrderNote = Bool(a, "showOrderNote") ?? d.ShowOrderNote,
            ShowOrderTypeToggle = Bool(a, "showOrderTypeToggle") ?? d.ShowOrderTypeToggle,
            GuestCountSet = Bool(a, "showGuestCount") != null,
            GuestAssignSet = Bool(a, "showGuestAssign") != null,
            ReaderTip = new ReaderTipSettings(TerminalTipping.Of(a["terminalTipping"]),
                Bool(a, "terminalTipCustom") ?? d.ReaderTip.CustomAmount),
            StaleBillHours = Taking.PosStaleBills.HoursOf(a["staleBillHours"]),
            PrecheckBillCode = Bool(a, "precheckBillCode") == true,
            ReceiptSecondLanguage = Garvora.Orders.Bill.ReceiptLang.Sanitize(Str(a, "receiptSecondLanguage")) ?? "",
            DeviceLogsMinutes = DeviceLogsMinutes(a["deviceLogsMinutes"]),
            CatalogView = a["catalogView"] is { } cv ? PosCatalogChoice.ParseCatalogView(cv) : d.CatalogView,
            CatalogListColumns = a["catalogListColumns"] is { } lc ? PosCatalogLook.ParseListColumns(lc) : d.CatalogListColumns,
            CategoryNavMode = a["categoryNavMode"] is { } nm ? PosCatalogChoice.ParseCategoryNavMode(nm) : d.CategoryNavMode,
            TileLook = PosTileLook.Of(a),
            Geometry = PosTakingGeometry.Of(a),
            Work = PosWorkPrefs.Of(a),
            MenuExtras = PosMenuExtras.Of(a),
        };
    }

    /// <summary>문자열 하위값 — 비면 null(부분 Config 머지가 빈 칸으로 비우지 않게).</summary>
    private static string Str(System.Text.Json.Nodes.JsonObject o, string key)
    {
        // Only non-empty JSON strings come back; an empty string, a number or a missing key all
        // give null.
        return o[key] is System.Text.Json.Nodes.JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? (v.GetValue<string>() is { Length: > 0 } s ? s : null) : null;
    }

    /// <summary>`posView.settings` JSON → `CoursingSettings`(WU `PosViewSettingsParser.parseCoursing`). 없거나 비면 끈 기본.
    /// 텍스트 필드는 blank인 채 보존(매장 화면이 비면 "1코스…6코스"로 그린다 — 들어 있는 이름만으론 옛 고정 삼코스로 줄지 못한다).</summary>
    public static CoursingSettings ParseCoursing(string raw)
    {
        System.Text.Json.Nodes.JsonObject root = ObjectOrNull(raw);
        System.Text.Json.Nodes.JsonObject c = root?["coursing"] as System.Text.Json.Nodes.JsonObject;
        // A missing or non-object `coursing` section means the disabled default.
        if (c == null) return new CoursingSettings();
        var d = new CoursingSettings();
        // At most the first six entries are read; non-string entries become "" so positions stay
        // aligned with course numbers, and strings are trimmed and cut to 40 characters. A missing
        // or non-array value keeps the three blank defaults, while an empty array gives an empty
        // list.
        IReadOnlyList<string> names = c["courseNames"] is System.Text.Json.Nodes.JsonArray na
            ? na.Take(6).Select(n => (n is System.Text.Json.Nodes.JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? Truncate(v.GetValue<string>().Trim(), 40) : "")).ToList() : d.CourseNames;
        var defs = new Dictionary<string, int>(StringComparer.Ordinal);
        if (c["courseDefaults"] is System.Text.Json.Nodes.JsonObject d2) foreach (var (k, node) in d2)
        {
            // Entries with empty keys or non-numeric values are skipped, not rejected.
            if (k.Length == 0) continue;
            if (!(node is System.Text.Json.Nodes.JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number)) continue;
            // Rounds half up: 2.5 becomes floor(3.0)=3 and 2.4 becomes 2, while 0.4 becomes 0 and
            // 6.6 becomes 7, and both of those are dropped by the range check.
            int n = (int)Math.Floor(v.GetValue<double>() + 0.5);
            if (n >= 1 && n <= 6) defs[k] = n;   // 반올림해 1-6만 — 밖값은 버림
        }
        // holdRemindMin은 Sanitize로(비어 있으면 null).
        return new CoursingSettings
        {
            Enabled = Bool(c, "enabled") ?? d.Enabled,
            CourseNames = names,
            CourseDefaults = defs,
            HoldRemindMin = CourseHold.SanitizeRemindMin(c["holdRemindMin"]),
        };
    }

    /// <summary>디바이스 로그 보관 분 하위값(`DeviceLogsLogic`이 손질). 숫자가 아니거나 0-100000 밖 정수가 아니면 0(꺼짐).</summary>
    public static int DeviceLogsMinutes(System.Text.Json.Nodes.JsonNode v)
    {
        // Only whole numbers from 0 to 100000 reach SanitizeMinutes; for example 30 passes, while
        // 2.5, -1, 100001 or the string "30" give 0.
        double n; return v is System.Text.Json.Nodes.JsonValue jv && jv.GetValueKind() == System.Text.Json.JsonValueKind.Number
            && (n = jv.GetValue<double>()) == Math.Floor(n) && n >= 0 && n <= 100000
            ? Garvora.Core.Telemetry.DeviceLogsLogic.SanitizeMinutes((int)n) : 0;
    }

    /// <summary>
    /// Cuts to the first max UTF-16 characters; shorter strings are returned unchanged.
    /// </summary>
    private static string Truncate(string s, int max) { return s.Length <= max ? s : s.Substring(0, max); }
    /// <summary>JSON이 객체가 아니면(스칼라·배열) 기본으로 — 잘못 쓰여도 표시 영역이 깨지지 않게.</summary>
    private static System.Text.Json.Nodes.JsonObject ObjectOrNull(string raw)
    {
        // Blank text returns null without calling the parser.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Valid JSON that is an array or scalar also gives null through the `as` cast.
        try { return System.Text.Json.Nodes.JsonNode.Parse(raw) as System.Text.Json.Nodes.JsonObject; }
        catch (System.Text.Json.JsonException) { return null; }   // 읽을 수 없는 값 — 기본으로
    }
    private static bool? Bool(System.Text.Json.Nodes.JsonObject o, string key)
    {
        // A missing key, or an object or array node, gives null.
        if (!(o[key] is System.Text.Json.Nodes.JsonValue v)) return null;
        System.Text.Json.JsonValueKind k = v.GetValueKind();
        // Only JSON true and false map to a value; a string such as "true" or a number gives null,
        // so callers fall back to their default.
        return k == System.Text.Json.JsonValueKind.True ? true : (k == System.Text.Json.JsonValueKind.False ? false : (bool?)null);
    }
}
