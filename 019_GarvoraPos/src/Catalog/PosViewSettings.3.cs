namespace Garvora.Pos.Catalog;

/// <summary>
/// 跟著 outlet (<c>users/{owner}/locations/{locId}/pos-settings.json</c>) 走的 PIN screen config。
/// slot keys：<c>guestCount</c>/<c>code</c>/<c>guestAssign</c>/
/// <c>lineNotes</c>/<c>orderType</c>/<c>orderNote</c>。
/// </summary>
public sealed record PosViewSettings
{
    /// <summary>
    /// Without an appearance block these default to hidden, except order note and order-type
    /// toggle, which default to shown. ParseAppearance falls back to these same initializer values.
    /// </summary>
    public bool ShowGuestCount { get; init; }
    public bool ShowCodeNumpad { get; init; }
    public bool ShowGuestAssign { get; init; }
    public bool ShowLineNotes { get; init; }
    public bool ShowOrderNote { get; init; } = true;
    public bool ShowOrderTypeToggle { get; init; } = true;
    public CoursingSettings Coursing { get; init; } = new();
    /// <summary>讀卡機小費設定 — <c>appearance.terminalTipping</c> + <c>appearance.terminalTipCustom</c>。
    /// 預設 <see cref="TerminalTippingMode.Auto"/>。</summary>
    public ReaderTipSettings ReaderTip { get; init; } =
        new(TerminalTippingMode.Auto, false);

    /// <summary>頂層 <c>screenLayout</c> 的 normalized layout。<c>null</c> = 本 outlet 設定檔沒有佈局。</summary>
    public PosScreenLayout? ScreenLayout { get; init; }

    /// <summary><c>appearance</c> 的 tile on/off flags；沒存 = 什麼都不關。</summary>
    public PosScreenFlags ScreenFlags { get; init; } = new(null);

    /// <summary>outlet 佈景色彩（取自 <c>appearance</c>）。沒存 = 未調色。</summary>
    public PosScreenTheme ScreenTheme { get; init; } = PosScreenTheme.Of(null);

    /// <summary><see cref="ScreenLayout"/> 的 resolved 投影（由 <see cref="ForDevice"/> 設定）；
    /// 預設 <c>PosScreenView.None</c>。</summary>
    public PosScreenView Screen { get; init; } = PosScreenView.None;

    /// <summary>帳單歷史時數（<c>appearance.staleBillHours</c>）；
    /// parse 時經 <c>PosStaleBills.HoursOf</c> 夾進定義區。</summary>
    public int StaleBillHours { get; init; }

    /// <summary>出單前是否驗 bill code（<c>appearance.precheckBillCode</c>），預設 false。</summary>
    public bool PrecheckBillCode { get; init; }

    /// <summary>收據第二語言（<c>appearance.receiptSecondLanguage</c>，經 <c>ReceiptLang.Sanitize</c>）。</summary>
    public string ReceiptSecondLanguage { get; init; }

    /// <summary>設備 debug log 上傳留存分鐘（<c>appearance.deviceLogsMinutes</c>）；
    /// 非整數/負/&gt;100000/非 number → 0。</summary>
    public int DeviceLogsMinutes { get; init; }

    /// <summary>此設備 form factor 的有效設定：沒 layout → <c>Screen</c> = None；
    /// 否則以 <c>PosScreenView.Of</c> 得 view，並由它 rebind 各 <c>ShowX</c>。</summary>
    public PosViewSettings ForDevice(PosFormFactor ff)
    {
        // Without a stored layout, the ShowX flags from appearance stay as parsed. Only Screen is
        // reset, which also makes ActiveTheme null.
        if (ScreenLayout is not { } layout) return this with { Screen = PosScreenView.None };
        // When a layout exists, the view decides every ShowX slot and overrides the appearance
        // booleans. The slot keys here must match the keys the view knows.
        var v = PosScreenView.Of(layout, ScreenFlags, ff);
        return this with
        {
            ShowGuestCount = v.Shows("guestCount"),
            ShowCodeNumpad = v.Shows("code"),
            ShowGuestAssign = v.Shows("guestAssign"),
            ShowLineNotes = v.Shows("lineNotes"),
            ShowOrderNote = v.Shows("orderNote"),
            ShowOrderTypeToggle = v.Shows("orderType"),
            Screen = v,
        };
    }

    /// <summary><c>Screen.HasLayout</c> 為真才有 theme，否則 null。</summary>
    public PosScreenTheme? ActiveTheme => Screen.HasLayout ? ScreenTheme : null;
}

/// <summary>開桌多客「依課上菜」設定 — owner 層 <c>kds-settings.json</c> 的 coursing key。
/// Sanitize：缺/非 array/壞值/課外值皆丟。
/// </summary>
public sealed record CoursingSettings
{
    /// <summary>
    /// This caps how many course names are read, which course numbers are accepted as defaults, and
    /// CourseCount. For example, 2 names and a highest default of 5 give min(6, max(3, 5)) = 5
    /// courses.
    /// </summary>
    public const int MaxCourses = 6;

    /// <summary>總開關（預設 off）。</summary>
    public bool Enabled { get; init; }

    /// <summary>課名（[課-1]），最多 <see cref="MaxCourses"/> 槽；空字串 = 未命名。</summary>
    public IReadOnlyList<string> CourseNames { get; init; } = ["", "", ""];

    /// <summary>類別→課 的預設（categoryId→課）。empty = 全進第 1 課。</summary>
    public IReadOnlyDictionary<string, int> CourseDefaults { get; init; }
        = new Dictionary<string, int>();

    /// <summary>留課提醒分鐘（<c>holdRemindMin</c>），null = 未配。</summary>
    public int? HoldRemindMin { get; init; }

    /// <summary>有效提醒分鐘（<c>Garvora.Orders.Logic.CourseHold.RemindMin</c>）。</summary>
    public int? RemindMin => Garvora.Orders.Logic.CourseHold.RemindMin(Enabled, HoldRemindMin);

    /// <summary>課數：取課名數與預設課的最大值，至少 3，最多 <see cref="MaxCourses"/>。</summary>
    public int CourseCount =>
        Math.Min(MaxCourses, Math.Max(3, Math.Max(CourseNames.Count, CourseDefaults.Count == 0 ? 0 : CourseDefaults.Values.Max())));

    /// <summary>第 <paramref name="course"/> 課的自訂課名（trimmed）；超出範圍或空 → null。</summary>
    public string? CustomName(int course) =>
        course >= 1 && course <= CourseNames.Count && CourseNames[course - 1].Trim() is { Length: > 0 } n
            ? n : null;

    /// <summary>此類別新單行的預設課；off ⇒ null，未設定的類別 ⇒ 1。</summary>
    public int? DefaultCourseFor(string? categoryId) =>
        Enabled ? (categoryId != null && CourseDefaults.TryGetValue(categoryId, out var d) ? d : 1)
            : null;

    /// <summary>
    /// Record equality would otherwise compare the list and dictionary by reference. Contents are
    /// compared here so that two parses of the same file are equal. Dictionary key order does not
    /// matter.
    /// </summary>
    public bool Equals(CoursingSettings? other) =>
        other is not null && Enabled == other.Enabled && HoldRemindMin == other.HoldRemindMin
        && CourseNames.SequenceEqual(other.CourseNames)
        && CourseDefaults.Count == other.CourseDefaults.Count
        && CourseDefaults.All(kv => other.CourseDefaults.TryGetValue(kv.Key, out var d) && d == kv.Value);

    /// <summary>
    /// Only counts are hashed, so content-equal instances always hash alike and stay consistent
    /// with Equals. Instances that differ only in content will collide.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Enabled, CourseNames.Count, CourseDefaults.Count);
}
