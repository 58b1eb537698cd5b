using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvora.Core.Resources;

/// <summary>A file known to garvora-core's cache trim/repair: relative path plus size and a
/// monotonic last-access ordinal (higher = more recently accessed, ADR-0016 §6).</summary>
public sealed record CacheFileEntry(string RelativePath, long SizeBytes, long LastAccessOrdinal);

/// <summary>
/// The simplified ADR-0016 storage contract core exposes (Amendment A3 trim scope):
/// durable classes relative to the feature cache root, the disposable namespace, in-flight
/// markers, protected core classes (own entries + durable journals/ledgers + <c>scopes</c>),
/// and unclassified root-switch repair that ignores ONLY checked-in schemes — anything new
/// (camera preview, OCR, archive extraction, quota ledger, pending receipts...) fails as
/// overflow evidence until consciously placed here (Automation Protocol Section 7.4).
/// </summary>
public static class ResourceStorage
{
    public const int Version = 1;

    /// <summary>Durable classes relative to the storage root (ADR-0016 §11,
    /// Automation Protocol Section 7.4). Note <c>card-journal</c>/<c>terminal-journal</c>
    /// are durable data despite their -journal suffix (Amendment A6).</summary>
    public static readonly IReadOnlyList<string> DurableNames =
    [
        "card-journal", "terminal-journal", "command-journal", "sale-sagas", "refund-sagas",
        "offline-orders", "offline-seq", "offline-sale.ctx", "offline-working-set",
        "station-admission", "fiscal-pending", "outbox", "pos-register-control",
        "pos-shift-ledger.db", "receipts-db", "customers-db", "scopes", "telemetry", "bridge",
    ];

    /// <summary>Disposable namespaces. evredor-online's value-v1/value-v2 purge-on-missing
    /// scheme is enrolled via a checked-in declaration (ADR-0016 §3.1 migration — a later
    /// evredor-online amendment / XC0015), NOT hardcoded here.</summary>
    public static readonly IReadOnlyList<string> DisposableNames =
    [
        "menu-photos", "customer-screen-images", "garvora-pos-preview-media",
    ];

    /// <summary>Partial-download suffixes considered in-flight evidence (*.part).</summary>
    public static readonly IReadOnlyList<string> InflightSuffixes = [".part"];

    private static readonly HashSet<string> Durable = new(DurableNames, StringComparer.OrdinalIgnoreCase);

    private static readonly HashSet<string> Disposable = new(DisposableNames, StringComparer.OrdinalIgnoreCase);

    /// <summary>The class of a path relative to the storage root:
    /// Durable if any segment is a durable name (a durable name anywhere wins); else
    /// Disposable for anything strictly under a disposable ancestor (the checked-in
    /// migration declaration enrolment, ADR-0016 §3.1/§12); else Unclassified
    /// (root-switch repair / overflow evidence).</summary>
    public static StorageClass Classify(string relativePath)
    {
        // Null, empty and whitespace paths are Unclassified.
        if (string.IsNullOrWhiteSpace(relativePath)) return StorageClass.Unclassified;

        // Normalise separators; reject rooted/escaping paths outright.
        var normalised = relativePath.Replace('\\', '/');
        // Paths starting with '/' and drive-letter paths such as "C:..." are treated as rooted.
        if (normalised.StartsWith('/') || (normalised.Length >= 2 && normalised[1] == ':'))
            return StorageClass.Unclassified;

        // One trailing slash is dropped, so "menu-photos/" becomes a lone segment and stays
        // Unclassified.
        if (normalised.EndsWith('/')) normalised = normalised[..^1];

        var segments = normalised.Split('/');
        var underDisposableAncestor = false;
        for (var i = 0; i < segments.Length; i++)
        {
            var segment = segments[i];
            // An empty segment (from "//"), "." or ".." makes the whole path Unclassified. This
            // check runs before any later segment can match.
            if (segment.Length == 0 || segment == "." || segment == "..")
                return StorageClass.Unclassified;

            // ANY segment matching a durable name wins, at any depth — a durable name
            // never loses to a disposable ancestor.
            if (Durable.Contains(segment)) return StorageClass.Durable;
            // A disposable name counts only as an ancestor, never as the last segment. For
            // example, "menu-photos/a.jpg" is Disposable, but "menu-photos/outbox/a" is Durable.
            // Both match tests ignore case.
            if (Disposable.Contains(segment) && i < segments.Length - 1) underDisposableAncestor = true;
        }

        return underDisposableAncestor ? StorageClass.Disposable : StorageClass.Unclassified;
    }

    /// <summary>True for in-flight evidence (*.part partial downloads).</summary>
    public static bool IsInflight(string relativePath) =>
        InflightSuffixes.Any(s => relativePath.EndsWith(s, StringComparison.OrdinalIgnoreCase));

    /// <summary>Oldest disposable, non-pinned files (by last-access ordinal) until the
    /// remaining disposable total is at/below <paramref name="lowWaterBytes"/>. Durable and
    /// pinned paths are never candidates (ADR-0016 §6, Amendment A3).</summary>
    public static IReadOnlyList<CacheFileEntry> SelectEvictionCandidates(
        IEnumerable<CacheFileEntry> files,
        long lowWaterBytes,
        IReadOnlySet<string> pinnedPaths = null)
    {
        // Durable and Unclassified files never enter the total or the candidates.
        var disposable = files.Where(f => Classify(f.RelativePath) == StorageClass.Disposable).ToList();
        // Negative sizes count as zero, both here and when subtracting.
        var total = disposable.Sum(f => Math.Max(0L, f.SizeBytes));
        // A negative low-water mark becomes zero, so every eligible file may be selected.
        var low = Math.Max(0L, lowWaterBytes);
        // Empty input, or input already at or below low water, yields an empty list.
        if (total <= low) return [];

        var candidates = new List<CacheFileEntry>();
        // Ordinal ties are broken by ordinal path order, so the selection is deterministic.
        foreach (var file in disposable.OrderBy(f => f.LastAccessOrdinal)
                     .ThenBy(f => f.RelativePath, StringComparer.Ordinal))
        {
            if (total <= low) break;
            // In-flight and pinned files still count toward the total but are skipped. The
            // returned list can therefore leave the total above low water.
            if (IsInflight(file.RelativePath)) continue;
            // Pinned entries must use '/' separators, because only the file's path is normalised
            // before lookup.
            if (pinnedPaths != null && pinnedPaths.Contains(file.RelativePath.Replace('\\', '/'))) continue;

            candidates.Add(file);
            total -= Math.Max(0L, file.SizeBytes);
        }

        return candidates;
    }
}
