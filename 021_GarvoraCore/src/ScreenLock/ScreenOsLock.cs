/*
 * Turns a registry mode string and a target account into a lock mode, and maps a mode to the word
 * handed to the window. A mode is granted only when the account names the current user. Parse
 * yields only AssignedAccess, ShellLauncher or None; Session never comes out of it.
 */
using System;

namespace Garvora.Core.ScreenLock
{
    /// <summary>OS モード（Assigned Access ／ Shell Launcher）の読み取り：registry から読んだ値と対象アカウントを
    /// ScreenOsLockMode へ読み替え、窓へ渡す語彙（Wire）に直す。Core は WinForms を知らない。</summary>
    public static class ScreenOsLock
    {
        // registry 値の名前。
        public const string ModeValue = "OsLock";
        public const string AccountValue = "Account";

        /// <summary>窓へ渡す語彙。どのモードにも当たらない値は "none"。</summary>
        public static string Wire(ScreenOsLockMode m) => m switch
        {
            ScreenOsLockMode.AssignedAccess => "assigned-access",
            ScreenOsLockMode.ShellLauncher => "shell-launcher",
            ScreenOsLockMode.Session => "os-session",
            _ => "none",
        };

        /// <summary>registry から読んだ値の読み替え。モードかアカウントが欠けていれば None。
        /// アカウントの比較はドメイン／マシン部分を除いた名前で、大文字小文字を区別しない（.\user と MACHINE\user は同じ人）。</summary>
        public static ScreenOsLockMode Parse(string? mode, string? account, string? currentUser)
        {
            // A null mode falls to the discard arm. Trimming and lowercasing let " Shell-Launcher
            // " match.
            var m = mode?.Trim().ToLowerInvariant() switch
            {
                "assigned-access" => ScreenOsLockMode.AssignedAccess,
                "shell-launcher" => ScreenOsLockMode.ShellLauncher,
                _ => ScreenOsLockMode.None,
            };
            // A blank account or a null user gives None. An empty current user is not caught here
            // and is compared as an empty name.
            if (m == ScreenOsLockMode.None || string.IsNullOrWhiteSpace(account) || currentUser is null) return ScreenOsLockMode.None;
            return !string.Equals(BareName(account), BareName(currentUser), StringComparison.OrdinalIgnoreCase)
                ? ScreenOsLockMode.None
                : m;
        }

        private static string BareName(string a)
        {
            var s = a.Trim();
            var i = s.LastIndexOf('\\');
            // Keeps the text after the last backslash, so "CORP\kiosk" gives "kiosk". A name
            // without a backslash stays whole, and a form like kiosk@host is not split.
            return i >= 0 ? s[(i + 1)..] : s;
        }
    }
}
