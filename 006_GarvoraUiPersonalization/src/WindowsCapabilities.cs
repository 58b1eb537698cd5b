/*
 * Records which UI component is wired into which Windows client host, and under which flag. Rows
 * without a host carry a reason for the gap. Integrated answers queries against the Matrix table,
 * and Components lists the component keys the table uses.
 */
namespace Garvora.UiPersonalization;

/// <summary>Какая интеграция компонента в каком Windows-client подключена.</summary>
/// <remarks><para>
/// Матрица компонент×host. Статусы:
/// <c>integrated-flagged</c> — вшит за флагом (флаг указан в ячейке),
/// <c>component-only</c> — компонент есть, host-а для него в этом client-е нет
/// (причина — в <c>Gap</c>).
/// </para></remarks>
public static class WindowsCapabilities {
    public const string ViewPanel = "view-panel";
    public const string SyncProblem = "sync-problem";
    public const string ServerProblem = "server-problem";
    public const string InputForm = "assistant-input-form";

    /// <summary>
    /// True when any row for the component lists the host among its '|'-separated names with a
    /// status starting "integrated". For example, (InputForm, "kds") matches the
    /// "business|kds|work" row and returns true, while (InputForm, "courier") finds only a
    /// component-only row and returns false. Flag and Gap are not consulted.
    /// </summary>
    public static bool Integrated(string component, string host) =>
        Matrix.Any(c => c.Component == component
                        && c.Host.Split('|').Contains(host)
                        && c.Status.StartsWith("integrated", StringComparison.Ordinal));

    public static readonly IReadOnlyList<string> Components =
        [ViewPanel, SyncProblem, ServerProblem, InputForm];

    /// <summary>
    /// One row can cover several hosts by joining names with '|'. The component-only rows shown
    /// leave Flag null and state their reason in Gap.
    /// </summary>
    public static readonly IReadOnlyList<Cell> Matrix =
    [
        new(ViewPanel, "phone", "integrated-flagged", "GARVORA_UI_HARNESS_VIEW / flags.view", null),
        new(SyncProblem, "phone", "integrated-flagged", "GARVORA_UI_HARNESS_VIEW / flags.view", "sync:app_not_served"),
        new(ServerProblem, "phone", "component-only", null,
            "no-host-route: Phone не показывает тела Problem сервера (UH-04) — ошибки API живут в своих строках экранов"),
        new(InputForm, "phone", "component-only", null,
            "no-assistant-host: в Garvora Phone для Windows нет помощника (Garvora.Voice не подключён)"),
        new(InputForm, "business|kds|work", "integrated-flagged", "GARVORA_UI_HARNESS_INPUT", null),
        new(InputForm, "courier", "component-only", null,
            "no-assistant-view: у курьера Windows есть контекст и действия голоса (CourierVoice), но нет панели помощника (VoiceAssistantView не подключён)"),
        new(ViewPanel, "business|kds|courier|work|pos|waiter|tsd|kiosk", "component-only", null,
            "no-window-viewspec: окна этих приложений не мигрированы"),
    ];

    /// <summary>Ячейка матрицы: компонент + host (через «|») + статус + флаг + причина разрыва.</summary>
    public sealed record Cell(string Component, string Host, string Status, string? Flag, string? Gap);
}
