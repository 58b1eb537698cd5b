using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Garvora.Sync.Autonomy
{
    /// <summary>
    /// Native monotonic clock. On Linux clock_gettime(CLOCK_BOOTTIME) advances through suspend and resets only on boot; if the call
    /// fails or the native entry point is missing, the clock falls back to Environment.TickCount64 from then on.
    /// </summary>
    public static class OsBootClock
    {
        /// <summary>
        /// Linux CLOCK_BOOTTIME identifier.
        /// </summary>
        private const int ClockBoottime = 7;
        /// <summary>
        /// Set once to 1 and never cleared, so a failing native call is not retried on every read.
        /// </summary>
        private static int _boottimeBroken;

        [StructLayout(LayoutKind.Sequential)]
        private struct Timespec { public long Sec; public long Nsec; }

        [DllImport("libc", EntryPoint = "clock_gettime")]
        private static extern int clock_gettime(int clockId, out Timespec ts);

        public static long MonoMs()
        {
            if (OperatingSystem.IsLinux() && Volatile.Read(ref _boottimeBroken) == 0)
            {
                try
                {
                    // A non-zero return also falls through and marks the clock broken.
                    if (clock_gettime(ClockBoottime, out var ts) == 0) return ts.Sec * 1000 + ts.Nsec / 1_000_000;
                }
                catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
                {
                }
                Volatile.Write(ref _boottimeBroken, 1);
            }
            // The fallback does not count time spent in suspend on every platform, and its origin
            // differs from the boot clock; mixing both sources in one process is avoided by the
            // sticky flag.
            return Environment.TickCount64;
        }

        /// <summary>
        /// Read once per process, since the boot id cannot change while it runs.
        /// </summary>
        private static readonly Lazy<string> Boot = new(ReadBootId);

        public static string BootId() => Boot.Value;

        /// <summary>
        /// /proc/sys/kernel/random/boot_id on Linux, the prefetch BootId registry value on Windows, empty elsewhere. Empty disables the anchor — every
        /// observation then runs the unanchored branch and the rollback check against the high-water mark still applies.
        /// </summary>
        internal static string ReadBootId()
        {
            try
            {
                // The prefix keeps ids from different platforms from comparing equal; an empty
                // file yields empty, not a bare prefix.
                if (OperatingSystem.IsLinux()) return File.ReadAllText("/proc/sys/kernel/random/boot_id").Trim() is { Length: > 0 } id ? "linux:" + id : "";
                if (OperatingSystem.IsWindows())
                {
                    using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters");
                    // Only an integer value is accepted; a missing key or other value type yields
                    // empty.
                    return key?.GetValue("BootId") is int n ? "win:" + n.ToString(CultureInfo.InvariantCulture) : "";
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
            }
            return "";
        }
    }
}
