namespace Garvora.Core.Resources;

/// <summary>
/// Stable identifiers for why a budget looks the way it does: diagnostics and tests read
/// these instead of string-matching prose or Russian labels (no language-dependent
/// logging). Caps are named by the bound that mattered — AppImage exposes a cgroup v2 memory
/// cap and currently a v1 CPU quota, while mobile exposes process budget and OOM priority.
/// </summary>
public static class ResourceReasons
{
    /// <summary>
    /// These strings are stable identifiers. Renaming one breaks the diagnostics and tests that
    /// compare against them.
    /// </summary>
    public const string RamUnknown = "ram:unknown";
    public const string RamSmall = "ram:s";
    public const string RamMedium = "ram:m";
    public const string RamLarge = "ram:l";

    /// <summary>
    /// A budget carries the cap reason for the bound that actually limited it, not every cap it
    /// observed.
    /// </summary>
    public const string CapAvailable = "cap:available";
    public const string CapProcessBudget = "cap:process-budget";
    public const string CapHeadroom = "cap:headroom";

    /// <summary>
    /// Warning and Critical have reasons; Normal and Unknown pressure add none here.
    /// </summary>
    public const string PressureWarning = "pressure:warning";
    public const string PressureCritical = "pressure:critical";

    public const string ThermalSerious = "thermal:serious";
    public const string ThermalCritical = "thermal:critical";

    public const string CpuUnknown = "cpu:unknown";

    public const string PowerLow = "power:low";

    /// <summary>
    /// Lifecycle reasons record the app state that shaped the budget.
    /// </summary>
    public const string Background = "lifecycle:background";
    public const string Suspended = "lifecycle:suspended";
    public const string Resumed = "lifecycle:resumed";

    public const string RenderSoftware = "render:software";
    public const string RenderUnknown = "render:unknown";

    public const string DiskUnknown = "disk:unknown";
    public const string DiskLow = "disk:low";

    /// <summary>Lean until ReuseDecay recovers from a Critical pressure/thermal episode.</summary>
    public const string HoldMemory = "hold:memory";
    public const string HoldCpu = "hold:cpu";
    /// <summary>Lean while the disk budget reports pressure; releases on a fresh probe.</summary>
    public const string HoldDisk = "hold:disk";

    /// <summary>
    /// Deployment needs an explicit application restart (store binaries replaced under the
    /// process) even though the live session could survive.
    /// </summary>
    public const string Restart = "policy:restart";
}
