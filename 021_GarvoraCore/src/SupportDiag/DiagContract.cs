/*
 * Holds the shared constants of the diagnostics protocol: accepted kinds, part names, states,
 * levels and journal categories, ID and part-name patterns, and size, count and ring-buffer
 * limits. It also has two helpers that pick the native POS kind and detect a bridge part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Garvora.Core.SupportDiag;

public static class DiagContract
{
    public const int Version = 1;

    /// <summary>
    /// Build rejects any kind that is not in this list.
    /// </summary>
    public static readonly IReadOnlyList<string> Kinds = new[] { "pos-web", "pos-android", "pos-windows", "pos-linux", "bridge" };
    public static readonly IReadOnlyList<string> Parts = new[] { "pos", "bridge" };
    public static readonly IReadOnlyList<string> States = new[] { "pending", "accepted", "declined", "done", "expired" };
    public static readonly IReadOnlyList<string> Levels = new[] { "debug", "info", "warn", "error" };
    public static readonly IReadOnlyList<string> JournalCategories = new[]
    {
        "sys", "life", "net", "api", "ws", "bridge", "device", "print", "fiscal", "payment", "order", "shift",
        "sync", "update", "auth", "ui", "error", "cloud", "lan", "metric"
    };

    /// <summary>
    /// Matches "pos" or "bridge", optionally followed by a dash and 1 to 16 lowercase letters or
    /// digits. "bridge-lan2" matches, but "bridge-" and "Bridge" do not.
    /// </summary>
    public const string PartRe = @"^(pos|bridge)(-[a-z0-9]{1,16})?$";
    /// <summary>
    /// Needs the "dg_" prefix followed by 8 to 40 letters, digits, underscores or dashes.
    /// </summary>
    public const string IdRe = @"^dg_[A-Za-z0-9_-]{8,40}$";
    private static readonly Regex IdRx = new(IdRe, RegexOptions.CultureInvariant);
    private static readonly Regex PartRx = new(PartRe, RegexOptions.CultureInvariant);
    public static bool IsDiagId(string? id) => id is not null && IdRx.IsMatch(id);
    public static bool IsPartName(string? p) => p is not null && PartRx.IsMatch(p);

    public const int MaxParts = 6;
    /// <summary>
    /// Default byte limit that DiagBundles.Fit uses for each serialized bundle.
    /// </summary>
    public const int MaxPartBytes = 1048576;
    public const int MaxNoteChars = 200;
    public const int PendingTtlSec = 900;
    public const int UploadTtlSec = 1200;
    public const int PollNativeSec = 180;
    public const string WsSignalType = "remote.diag.changed";
    public const string TicketHeader = "X-Diag-Ticket";
    public const string BridgeCommand = "diag.upload";

    public const int JournalMsgMax = 300;
    /// <summary>
    /// Budget that DiagScrub.NormalizeData checks against its estimated size of the entries.
    /// </summary>
    public const int JournalDataMaxBytes = 1024;
    public const int StateMaxBytes = 65536;
    public const int MetricsIntervalSec = 60;
    public const int RingJournal = 2000;
    public const int RingLog = 500;
    public const int RingMetrics = 120;
    public const int RingMemoryBytes = 2 * 1024 * 1024;

    public const int ScrubVersion = 1;
    /// <summary>
    /// Unanchored, so any key that contains one of these words matches.
    /// </summary>
    public const string SecretKeyRe = @"(token|secret|password|passwd|authorization|cookie|apikey|api_key|pin|cvv|otp|session)";
    public const string Redacted = "[redacted]";

    /// <summary>
    /// Every OS other than Linux reports "pos-windows".
    /// </summary>
    public static string NativePosKind => OperatingSystem.IsLinux() ? "pos-linux" : "pos-windows";

    /// <summary>
    /// Returns true if any part is exactly "bridge" or starts with "bridge-", using an ordinal
    /// comparison. An empty sequence gives false.
    /// </summary>
    public static bool WantsBridge(IEnumerable<string> parts) =>
        Enumerable.Any(parts, p => p == "bridge" || p.StartsWith("bridge-", StringComparison.Ordinal));
}
