namespace Garvora.Tsd.Shell;

/// <summary>
/// Ключ строки оболочки по виду плитки (<c>Op{Kind}</c>) и причине блокировки
/// (<c>Reason*</c>).
/// </summary>
public static class TsdShellText
{
    /// <summary>Подпись плитки вида операции.</summary>
    public static string OpKey(TsdOperationKind kind) => "Op" + kind;

    /// <summary>
    /// Ключ причины блокировки плитки.
    /// </summary>
    public static string ReasonKey(TsdBlockReason r) => r switch
    {
        TsdBlockReason.Forbidden => "ReasonForbidden",
        TsdBlockReason.OperationDisabled => "ReasonDisabled",
        TsdBlockReason.CellsDisabled => "ReasonCells",
        TsdBlockReason.Vertical => "ReasonVertical",
        TsdBlockReason.NotInstalled => "ReasonNotInstalled",
        TsdBlockReason.Offline => "ReasonOffline",
        _ => "ReasonUnknown",
    };

    /// <summary>Подпись статуса локальной сессии.</summary>
    public static string StatusKey(TsdSessionStatus s) => "Status" + s;

    /// <summary>
    /// Ключ строки бэкенд-кода ошибки (только «сессия уже открыта»);
    /// для прочих кодов — <c>null</c>.
    /// </summary>
    public static string? CodeKey(string code) => code switch
    {
        "stocktake_open_conflict" => "StocktakeOpenConflict",
        _ => null,
    };

    /// <summary>
    /// Ключ строки уведомления о не-построчном скане.
    /// </summary>
    public static string NoticeKey(TsdShellNoticeKind k) => k switch
    {
        TsdShellNoticeKind.NotProductCode => "NotProductCode",
        TsdShellNoticeKind.UnknownCode => "UnknownCode",
        _ => "BadScan",
    };

    /// <summary>
    /// Ключ строки исхода доведения.
    /// </summary>
    public static string MessageKey(SessionLinesMessageKind k) => k switch
    {
        SessionLinesMessageKind.UnknownCode => "UnknownCode",
        SessionLinesMessageKind.SeveralProducts => "SeveralProducts",
        SessionLinesMessageKind.NotProductCode => "NotProductCode",
        SessionLinesMessageKind.BadScan => "BadScan",
        SessionLinesMessageKind.Posted => "Posted",
        SessionLinesMessageKind.PostFailed => "PostFailed",
        SessionLinesMessageKind.PostNeedsNetwork => "PostNeedsNetwork",
        _ => "",
    };

    /// <summary>
    /// Имя аргумента строки-исхода (<c>code</c>/<c>name</c>/<c>reason</c>).
    /// </summary>
    public static string? MessageArgName(SessionLinesMessageKind k) => k switch
    {
        SessionLinesMessageKind.UnknownCode => "code",
        SessionLinesMessageKind.SeveralProducts => "name",
        SessionLinesMessageKind.PostFailed => "reason",
        _ => null,
    };

    /// <summary>
    /// Сессию можно открыть: вид известен и реестр умеет его принимать.
    /// </summary>
    public static bool Openable(TsdLocalSession s, OperationRegistry registry)
        => s.KindValue is { } kind && registry[kind] is not null;
}
