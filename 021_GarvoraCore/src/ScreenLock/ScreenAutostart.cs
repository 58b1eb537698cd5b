using System;

namespace Garvora.Core.ScreenLock
{
    /// <summary>自動実行の有無の読み替え。OS モード（Assigned Access・Shell Launcher）では有とみなす。
    /// それ以外は MSIX の Startup Task の状態か、非 MSIX の HKCU Run の値を読む。
    /// Core は WinForms・登録 API を知らない（純粋な読み替え）。</summary>
    public static class ScreenAutostart
    {
        // 非 MSIX の HKCU Run のキー。
        public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static bool IsEnabled(ScreenStartupTaskState s) =>
            s == ScreenStartupTaskState.Enabled || s == ScreenStartupTaskState.EnabledByPolicy;

        /// <summary>要求してよいのは Disabled のときだけ。ほかの状態では再要求しない。</summary>
        public static bool CanRequest(ScreenStartupTaskState s) => s == ScreenStartupTaskState.Disabled;

        /// <summary>
        /// Quotes are stripped and re-added, so the path ends up quoted exactly once. C:\A\k.exe
        /// with args " -x " gives "C:\A\k.exe" -x.
        /// </summary>
        public static string RunCommand(string exePath, string? args = null) =>
            $"\"{exePath.Trim().Trim('"')}\"" + (string.IsNullOrWhiteSpace(args) ? "" : $" {args.Trim()}");

        /// <summary>HKCU Run の値が指す実行ファイルが exePath か（値は引用符つきでも、.exe で終わる先頭語でも読む）。</summary>
        public static bool RunPointsTo(string? runValue, string exePath)
        {
            if (string.IsNullOrWhiteSpace(runValue)) return false;
            var v = runValue.Trim();
            string head;
            if (v.StartsWith('"'))
            {
                // An opening quote with no closing quote falls back to the whole value with its
                // quotes trimmed.
                var end = v.IndexOf('"', 1);
                head = end > 0 ? v.Substring(1, end - 1) : v.Trim('"');
            }
            else
            {
                // An unquoted value is compared whole unless its first word ends in .exe, so an
                // unquoted path containing spaces still matches itself.
                var sp = v.IndexOf(' ');
                head = sp > 0 && v.Substring(0, sp).EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    ? v.Substring(0, sp) : v;
            }
            return string.Equals(head.Trim(), exePath.Trim().Trim('"'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>自動実行の有無（null＝不明）。OS モードなら true；
        /// MSIX は Startup Task の状態のみ（状態が無ければ null）・非 MSIX は HKCU Run の値のみを読む。</summary>
        public static bool? Enabled(
            ScreenOsLockMode os,
            bool packaged,
            ScreenStartupTaskState? task,
            string? runValue,
            string exePath)
        {
            // OS mode wins over both the task state and the Run value.
            if (os != ScreenOsLockMode.None) return true;
            if (packaged)
            {
                // Packaged builds never read the Run value. A missing task state means unknown,
                // not disabled.
                if (task == null) return null;
                return IsEnabled(task.Value);
            }
            return RunPointsTo(runValue, exePath);
        }
    }
}
