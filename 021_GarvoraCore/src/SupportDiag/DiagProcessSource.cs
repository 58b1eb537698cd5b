/*
 * Reads per-process CPU time, GC counts, allocated bytes, GC pause time and memory figures,
 * returning null where a value cannot be read. Memory picks its source by OS: /proc/self/status on
 * Linux, K32GetProcessMemoryInfo from kernel32 on Windows. Otherwise, or when those reads throw
 * one of the listed exception types, it falls back to Environment.WorkingSet. ParseProcStatus is
 * public and static, so parsing works on any supplied text.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Garvora.Core.SupportDiag;

/// <summary>
/// Рабочая реализация <see cref="IDiagProcessSource"/>: CPU, счётчики GC и
/// память процесса (/proc/self/status на Linux, P/Invoke на Windows,
/// <c>Environment.WorkingSet</c> в остальных случаях).
/// </summary>
public sealed class DiagProcessSource : IDiagProcessSource
{
    /// <summary>Общий экземпляр.</summary>
    public static DiagProcessSource Instance { get; } = new();

    /// <summary>
    /// Bound to the K32-prefixed export in kernel32.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "K32GetProcessMemoryInfo", SetLastError = true)]
    private static extern bool K32GetProcessMemoryInfo(
        nint process, out ProcessMemoryCountersEx counters, uint cb);
    [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess")]
    private static extern nint GetCurrentProcess();

    /// <summary>
    /// Sequential layout follows the PROCESS_MEMORY_COUNTERS_EX field order; the nuint fields take
    /// the pointer width of the process.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessMemoryCountersEx
    {
        /// <summary>
        /// Must hold the struct size before the call.
        /// </summary>
        public uint Cb;
        public uint PageFaultCount;
        public nuint PeakWorkingSetSize;
        public nuint WorkingSetSize;
        public nuint QuotaPeakPagedPoolUsage;
        public nuint QuotaPagedPoolUsage;
        public nuint QuotaPeakNonPagedPoolUsage;
        public nuint QuotaNonPagedPoolUsage;
        public nuint PagefileUsage;
        public nuint PeakPagefileUsage;
        /// <summary>
        /// Reported by WindowsMemory in the Rss slot.
        /// </summary>
        public nuint PrivateUsage;
    }

    // ---- чтения счётчиков; null — значение недоступно ----

    public TimeSpan? CpuTime()
    {
        try { return global::System.Environment.CpuUsage.TotalTime; }
        catch (Exception ex)
        when (ex is PlatformNotSupportedException or InvalidOperationException)
        { return null; }
    }

    public long? AllocatedBytes() =>
        GC.GetTotalAllocatedBytes(false);

    /// <summary>
    /// Generations above GC.MaxGeneration return null instead of throwing.
    /// </summary>
    public int? GcCount(int generation) =>
        generation > GC.MaxGeneration ? null : GC.CollectionCount(generation);

    public TimeSpan? GcPause() => GC.GetTotalPauseDuration();

    public (long? Ws, long? Rss, int? Threads) Memory()
    {
        try
        {
            // Only the listed exception types fall through to the fallback; others propagate.
            if (OperatingSystem.IsLinux())
                return ParseProcStatus(File.ReadAllText("/proc/self/status"));
            if (OperatingSystem.IsWindows()) return WindowsMemory();
        }
        catch (Exception ex) when (ex is IOException or
            UnauthorizedAccessException or DllNotFoundException or EntryPointNotFoundException) { }
        // Reached on other OSes and after a caught read failure; Rss and Threads are then unknown.
        return (Fallback(), null, null);
    }

    private static long? Fallback()
    {
        // Zero or negative working set counts as unavailable.
        try { var ws = global::System.Environment.WorkingSet; return ws > 0 ? ws : null; }
        catch (Exception ex) when (ex is PlatformNotSupportedException or
            InvalidOperationException) { return null; }
    }

    public static (long? Ws, long? Rss, int? Threads) ParseProcStatus(string text)
    {
        long? ws = null, rss = null;
        int? threads = null;
        // Example: "VmRSS:   12345 kB" gives key "VmRSS" and value "12345 kB", so Kb yields 12345
        // * 1024.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            var colon = line.IndexOf(':');
            // Lines without a colon, or starting with one, are skipped; keys that never appear
            // stay null.
            if (colon <= 0) continue;
            var key = line[..colon];
            var value = line[(colon + 1)..].Trim();
            switch (key)
            {
                // VmRSS fills the Ws slot and RssAnon the Rss slot; a repeated key keeps its last
                // value.
                case "VmRSS": ws = Kb(value); break;
                case "RssAnon": rss = Kb(value); break;
                // A Threads value that does not parse leaves threads null.
                case "Threads" when int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var t):
                    threads = t; break;
            }
        }
        return (ws, rss, threads);
    }

    /// <summary>
    /// Takes the first space-separated token, rejects negatives and scales from kilobytes to bytes.
    /// </summary>
    private static long? Kb(string value) =>
        long.TryParse(
            value.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var kb) && kb >= 0
            ? kb * 1024L : null;

    private static (long? Ws, long? Rss, int? Threads) WindowsMemory()
    {
        long? ws = null, rss = null;
        var counters = new ProcessMemoryCountersEx
            { Cb = (uint)Marshal.SizeOf<ProcessMemoryCountersEx>() };
        // On failure ws and rss stay null, and ws later falls back to Environment.WorkingSet.
        if (K32GetProcessMemoryInfo(GetCurrentProcess(), out counters, counters.Cb))
        { ws = (long)counters.WorkingSetSize; rss = (long)counters.PrivateUsage; }

        // Число потоков ОС — то же, что показывает Process.Threads.
        int? threads = null;
        try { using var process = global::System.Diagnostics.Process.GetCurrentProcess(); threads = process.Threads.Count; }
        catch (Exception ex) when (ex is InvalidOperationException or
            global::System.ComponentModel.Win32Exception or NotSupportedException) { }
        return (ws ?? Fallback(), rss, threads);
    }
}
