using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Core.Telemetry;

/// <summary>
/// Telemetry v2 wire policy — the Windows implementation.
///
/// This module holds the policy decisions: encoding, caps, queue eviction,
/// receipts, backoff, the public projection, the 410 policy, priority and the
/// local scrubbing floor. The drain loop composes it but re-derives none of it.
/// </summary>
public static class TelemetryV2
{
    /// <summary>The wire version carried on the ingest batch.</summary>
    public const int Version = 2;

    /// <summary>The only public-policy version this module understands.</summary>
    public const string PolicyVersion = "v2-2026-10-15";

    public const string IngestRoute = "/telemetry/errors/v2";
    public const string PolicyRoute = "/telemetry/errors/policy";
    public const string SdkName = "windows";

    /// <summary>Publish key for this platform; "contract" and "ingest" gate both
    /// transports alongside it.</summary>
    public const string PlatformFlag = "telemetryV2.windows";

    public const string ContractFlag = "telemetryV2.contract";
    public const string IngestFlag = "telemetryV2.ingest";

    private const long Hour = 3_600_000;

    // ---- caps (BYTE budgets, UTF-8 over the very bytes that are sent) ------

    public const int BatchEvents = 10;
    public const int BodyBytes = 65_536;
    public const int EventBytes = 49_152;
    public const int MessageBytes = 2048;
    public const int ErrorClassBytes = 200;
    public const int CodeBytes = 100;

    public const int ContextFieldBytes = 200;

    // ---- scrubbed frames ----------------------------------------------------

    public const int Frames = 50;

    public const int FrameFieldBytes = 256;

    // ---- offline queue ------------------------------------------------------

    public const long QueueTtlMs = 3 * 24 * Hour;
    public const long QueueBytes = 2 * 1024 * 1024;
    public const int QueueSamples = 100;

    public const long ReceiptTtlMs = 4 * 24 * Hour;

    // ---- backoff (seeded jitter in [0.5, 1)) --------------------------------

    public const long BackoffBaseMs = 30_000;
    /// <summary>
    /// 30 hours divided by 60 is 1 800 000 ms, which is 30 minutes. The base of 30 s reaches this
    /// cap at attempt 6.
    /// </summary>
    public const long BackoffMaxMs = 30 * Hour / 60;

    // ---- response policy ----------------------------------------------------

    public const long RetryAfterMaxSec = 3600;

    /// <summary>Longest pause a 410 response can impose.</summary>
    public const long Pause410MaxMs = 24 * Hour;

    public const long DowngradeMs = 6 * Hour;

    // ---- public projection --------------------------------------------------

    private const long ProjectionSkewMs = 5 * 60 * 1000;
    private const long ProjectionMaxTtlMs = 24 * Hour;

    // ===== size + scrubbing ==================================================

    /// <summary>The body encoding of every telemetry request: UTF-8 without a byte-order mark.</summary>
    public static readonly System.Text.Encoding Utf8 = new System.Text.UTF8Encoding(false);

    /// <summary>UTF-8 byte length of s. Counts the bytes the transport sends,
    /// not .length or rune count.</summary>
    public static int Utf8Bytes(string s)
    {
        var n = 0;
        for (var i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c < 0x80)
            {
                n += 1;
            }
            else if (c < 0x800)
            {
                n += 2;
            }
            else if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
            {
                // A valid surrogate pair is one 4-byte codepoint. A lone surrogate is counted as 3
                // bytes, the width of its U+FFFD replacement.
                n += 4;
                i++;
            }
            else
            {
                n += 3;
            }
        }

        return n;
    }

    /// <summary>Truncate to at most maxBytes, never splitting a codepoint.</summary>
    public static string TruncateUtf8(string s, int maxBytes)
    {
        // The fast path returns the same instance when the string already fits.
        if (Utf8Bytes(s) <= maxBytes)
        {
            return s;
        }

        var bytes = 0;
        var i = 0;
        while (i < s.Length)
        {
            var c = s[i];
            int width = 3, units = 1;
            if (c < 0x80)
            {
                width = 1;
            }
            else if (c < 0x800)
            {
                width = 2;
            }
            else if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
            {
                width = 4;
                units = 2;
            }

            // The loop stops before a char or pair that would overflow the limit, so a pair is
            // never split. Example: "aé" with a limit of 2 gives "a".
            if (bytes + width > maxBytes)
            {
                break;
            }

            bytes += width;
            i += units;
        }

        return s[..i];
    }

    // FRAME_PREFIXES order is significant: the Users prefix MUST run first.

    private static readonly (Regex Pattern, string Replacement)[] FramePrefixes =
    {
        (new Regex(@"^(?:[A-Za-z]:)?[\\/]+Users[\\/]+[^\\/]+[\\/]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), "~/"),
        (new Regex(@"^[\\/]+home[\\/]+[^\\/]+[\\/]+", RegexOptions.CultureInvariant), "~/"),
        (new Regex(@"^[\\/]+var[\\/]+mobile[\\/]+Containers[\\/]+(?:Data|Bundle)[\\/]+Application[\\/]+[^\\/]+[\\/]+", RegexOptions.CultureInvariant), "<app>/"),
        (new Regex(@"^[\\/]+private[\\/]+var[\\/]+containers[\\/]+Bundle[\\/]+Application[\\/]+[^\\/]+[\\/]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), "<app>/"),
        (new Regex(@"^[\\/]+data[\\/]+(?:app|user[\\/]+\d+)[\\/]+[^\\/]+[\\/]+", RegexOptions.CultureInvariant), "<app>/"),
    };

    private static readonly Regex UserDirInText = new(
        @"(?:[A-Za-z]:)?(?:\\\\|\\|/)(?:Users|Documents and Settings|home)(?:\\\\|\\|/)[^\\/'""<>|:*?\r\n]+(?=\\\\|\\|/)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex KeyAssignment = new(
        @"\b((?:private|preshared|public)[ _-]?key)\s*[=:]\s*[^\s,;""']+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex Base64Key = new(
        @"(?<![A-Za-z0-9+/])[A-Za-z0-9+/]{43}=(?![A-Za-z0-9+/=])",
        RegexOptions.CultureInvariant);

    /// <summary>Reduce an absolute stack frame path to a shipping-safe shape:
    /// strip a user-home, iOS container or Android app prefix, then normalise
    /// backslashes. A frame that does not start with one of those roots is
    /// returned after the backslash normalisation only.</summary>
    public static string SanitizeFramePath(string p)
    {
        var path = p;
        foreach (var (pattern, replacement) in FramePrefixes)
        {
            // Each pattern is anchored at the start, so at most one prefix usually applies. Users
            // runs first so that a drive-letter home is caught before the other roots.
            path = pattern.Replace(path, replacement);
        }

        return path.Replace('\\', '/');
    }

    private static readonly Regex IsoRe = new(
        @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(\.\d{1,3})?Z$",
        RegexOptions.CultureInvariant);

    /// <summary>Replace a user-directory prefix (case-insensitive) anywhere in
    /// the text with "~".</summary>
    public static string StripUserDirs(string s) =>
        string.IsNullOrEmpty(s) ? s ?? "" : UserDirInText.Replace(s, "~");

    /// <summary>Redact a key ASSIGNMENT (private-key = …) explicitly, then any
    /// shape-matched 44-char base64 key.</summary>
    public static string StripKeyMaterial(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return s ?? "";
        }

        // The key name is kept and its value is redacted. The base64 pass then catches bare
        // 44-character keys that end in "=".
        var assigned = KeyAssignment.Replace(s, "$1=[redacted]");
        return Base64Key.Replace(assigned, "[key]");
    }

    /// <summary>Local scrubbing applied to the message the caller hands us, so
    /// it cannot ship a user directory or a key.</summary>
    public static string StripLocal(string s) => StripKeyMaterial(StripUserDirs(s));

    // ===== backoff ===========================================================

    /// <summary>A 429/5xx or network failure waits base × 2^attempt (cap 30 min)
    /// scaled by a jitter in [0.5, 1). rand must be in [0, 1).</summary>
    public static long BackoffMs(int attempt, double rand)
    {
        var ceiling = Math.Min(BackoffMaxMs, BackoffBaseMs * Math.Pow(2, Math.Max(0, attempt)));
        // Floor is ceiling/2 and the jitter is clamped below 1, so the wait lies in [ceiling/2,
        // ceiling). Example: attempt 2 gives ceiling 120 000 ms, so rand 0.5 waits 90 000 ms. A
        // negative attempt counts as 0.
        return (long)Math.Floor(ceiling / 2 + (ceiling / 2) * Math.Min(Math.Max(rand, 0), 0.999999));
    }

    // ===== response → outbox plan ============================================

    /// <summary>Decide what happens to a batch after one send attempt.</summary>
    public static TelemetrySendPlan PlanAfterResponse(
        string batchId,
        IReadOnlyList<string> sentIds,
        TelemetryResponse res,
        long now,
        int attempt,
        double rand)
    {
        var all = sentIds.ToList();

        TelemetrySendPlan KeepAll(long pause) =>
            new()
            {
                Retry = all,
                PauseUntil = now + pause,
            };

        // Retry-After is capped at 3600 s before it is converted to ms. A missing value gives 0,
        // which means "use the default".
        var retryAfter = res.RetryAfterSec is { } r ? Math.Min(r, RetryAfterMaxSec) * 1000 : 0;

        if (res.Status is 404 or 405)
        {
            // The receiver lacks the v2 route, so the batch is kept for the v1 transport. No pause
            // is set.
            return new TelemetrySendPlan { Retry = all, DowngradeToV1 = true };
        }
        if (res.Status == 400)
        {
            // A whole-batch 400 cannot be fixed by resending, so every id is dropped and counted
            // under "schema".
            return new TelemetrySendPlan
            {
                Remove = all,
                Permanent = new Dictionary<string, int>(StringComparer.Ordinal)
                {
                    ["schema"] = all.Count,
                },
            };
        }
        if (res.Status == 410)
        {
            // Pause only: never downgrade (kill switch), never evict.
            return KeepAll(Math.Min(retryAfter > 0 ? retryAfter : Pause410MaxMs, Pause410MaxMs));
        }
        if (res.Status is 429 or 503)
        {
            return KeepAll(retryAfter > 0 ? retryAfter : BackoffMs(attempt, rand));
        }
        if (!res.Ok)
        {
            return KeepAll(BackoffMs(attempt, rand));
        }

        var receipt = ParseReceipt(res.Body, batchId);
        if (receipt is null)
        {
            // A 2xx with a missing or malformed receipt proves nothing per record, so the batch is
            // kept and backed off rather than treated as delivered.
            return KeepAll(BackoffMs(attempt, rand));
        }

        var sent = new HashSet<string>(all, StringComparer.Ordinal);
        var settled = new HashSet<string>(StringComparer.Ordinal);
        var suppressed = new HashSet<string>(StringComparer.Ordinal);
        var permanent = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (var id in receipt.Accepted.Concat(receipt.Duplicates))
        {
            if (sent.Contains(id))
            {
                settled.Add(id);
            }
        }

        foreach (var (id, code, retryable) in receipt.Rejected)
        {
            // An id that is also listed as accepted or duplicate stays settled, and ids the batch
            // never sent are ignored. This keeps a confused receipt from settling or evicting
            // records it does not own.
            if (!sent.Contains(id) || settled.Contains(id))
            {
                continue;
            }
            if (retryable)
            {
                suppressed.Add(id);
            }
            else
            {
                settled.Add(id);
                // A non-retryable rejection settles the record, so it is removed from the outbox
                // and counted once under its code.
                permanent[code] = permanent.GetValueOrDefault(code) + 1;
            }
        }

        // Unmentioned ids are retried, not settled.
        foreach (var id in all)
        {
            // Every sent id that the receipt left unsettled is retried, whether it was
            // retryable-rejected or not named at all.
            if (!settled.Contains(id))
            {
                suppressed.Add(id);
            }
        }

        // This keeps the original send order and holds each id once, even when it was added to
        // suppressed twice.
        var retry = all.Where(suppressed.Contains).ToList();
        long? pause = null;
        if (retry.Count > 0)
        {
            // A receipt's retryAfterSec counts only when it is positive. It is capped at an hour
            // before the conversion to ms, and otherwise the jittered backoff is used.
            var wait = receipt.RetryAfterSec is > 0
                ? Math.Min((long)receipt.RetryAfterSec, RetryAfterMaxSec) * 1000
                : BackoffMs(attempt, rand);
            pause = now + wait;
        }

        return new TelemetrySendPlan
        {
            Remove = all.Where(settled.Contains).ToList(),
            Retry = retry,
            Permanent = permanent,
            PauseUntil = pause,
            Degraded = receipt.Degraded is { Count: > 0 } g ? g.ToList() : null,
        };
    }

    /// <summary>V1 has no receipts. Its 400/413 would otherwise resend the SAME
    /// bad batch forever, so the batch is dropped and counted as permanent.</summary>
    public static TelemetrySendPlan PlanV1(
        IReadOnlyList<string> sentIds,
        TelemetryResponse res,
        long now,
        int attempt,
        double rand)
    {
        var all = sentIds.ToList();

        if (res.Ok)
        {
            return new TelemetrySendPlan { Remove = all };
        }
        if (res.Status is 400 or 413)
        {
            return new TelemetrySendPlan
            {
                Remove = all,
                Permanent = new Dictionary<string, int>(StringComparer.Ordinal)
                {
                    [res.Status == 413
                        ? "too-large"
                        : "schema"] = all.Count,
                },
            };
        }

        var retryAfter = res.RetryAfterSec is { } r ? Math.Min(r, RetryAfterMaxSec) * 1000 : 0;

        if (res.Status == 410)
        {
            // Blanket v1 kill switch: pause at most a day.
            return new TelemetrySendPlan
            {
                Retry = all,
                PauseUntil =
                    now + Math.Min(retryAfter > 0 ? retryAfter : TelemetryV2.Pause410MaxMs, TelemetryV2.Pause410MaxMs),
            };
        }
        if (res.Status is 429 or 503)
        {
            return new TelemetrySendPlan
            {
                Retry = all,
                PauseUntil = now + (retryAfter > 0 ? retryAfter : BackoffMs(attempt, rand)),
            };
        }

        // Network failure, timeout, 5xx.
        return new TelemetrySendPlan { Retry = all, PauseUntil = now + BackoffMs(attempt, rand) };
    }

    private sealed record Receipt(
        List<string> Accepted,
        List<string> Duplicates,
        List<(string Id, string Code, bool Retryable)> Rejected,
        long? RetryAfterSec,
        List<string>? Degraded);

    private static Receipt? ParseReceipt(string body, string batchId)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        JsonObject? root;
        try
        {
            root = JsonNode.Parse(body) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }

        // A receipt for another batch or another version is treated like no receipt. The whole
        // batch is then retried with backoff instead of being settled.
        if (root is null || Int(root["v"]) != 2 || Str(root["batchId"]) != batchId)
        {
            return null;
        }
        if (root["acceptedIds"] is not JsonArray accepted
            || root["duplicateIds"] is not JsonArray duplicates
            || root["rejected"] is not JsonArray rejected)
        {
            return null;
        }

        var rej = new List<(string, string, bool)>();
        foreach (var node in rejected)
        {
            if (node is not JsonObject o)
            {
                continue;
            }
            var id = Str(o["id"]);
            if (id is null)
            {
                continue;
            }
            rej.Add((
                id,
                Str(o["code"]) ?? "schema",
                o["retryable"] is JsonValue rv && rv.TryGetValue<bool>(out var rb) && rb));
        }

        var degraded = root["degraded"] is JsonArray d
            ? d.Select(Str).OfType<string>().ToList()
            : null;

        return new Receipt(
            accepted.Select(Str).OfType<string>().ToList(),
            duplicates.Select(Str).OfType<string>().ToList(),
            rej,
            Int(root["retryAfterSec"]),
            degraded);
    }

    // ===== queue admission ===================================================

    /// <summary>Admit item. Expired records are dropped; then the lowest
    /// priority, oldest records are evicted until every cap holds.</summary>
    public static TelemetryQueueResult QueueAdmit(
        IReadOnlyList<TelemetryQueueItem> queue,
        TelemetryQueueItem item,
        long now)
    {
        var evicted = new List<string>();
        var live = new List<TelemetryQueueItem>();
        foreach (var it in queue)
        {
            // Records older than 3 days are dropped before the caps are checked, so stale data
            // never pushes out fresh items.
            if (now - it.EnqueuedAt > QueueTtlMs)
            {
                evicted.Add(it.EventId);
            }
            else
            {
                live.Add(it);
            }
        }

        // The new item takes part in eviction like any other record. If it has the lowest priority
        // and age, it can itself be the victim.
        live.Add(item);

        bool Over() =>
            live.Sum(it => it.Bytes) > QueueBytes ||
            live.Count(it => !it.CounterOnly) > QueueSamples;

        var evictedOverflow = new List<string>();
        while (Over() && live.Count > 0)
        {
            // Victim = lowest priority, oldest of that class.
            var victim = 0;
            for (var i = 1; i < live.Count; i++)
            {
                var a = live[i];
                var b = live[victim];
                // The strict less-than keeps the earlier index on a full tie, so the first of
                // equal records is evicted.
                if (a.Priority < b.Priority || (a.Priority == b.Priority && a.EnqueuedAt < b.EnqueuedAt))
                {
                    victim = i;
                }
            }
            evictedOverflow.Add(live[victim].EventId);
            live.RemoveAt(victim);
        }

        return new TelemetryQueueResult(live, evictedOverflow, evicted);
    }

    /// <summary>Scrub and CAP one admitted event before it is queued or written
    /// to disk.</summary>
    public static JsonObject PrepareEventForDisk(JsonObject ev)
    {
        // The work is done on a deep clone, so the caller's event is never changed.
        var clone = (JsonObject)ev.DeepClone();

        if (clone["sample"] is JsonObject sample)
        {
            if (Str(sample["message"]) is { } message)
            {
                // Local path and key stripping runs before the shared scrub, and truncation runs
                // last. This way the byte cap applies to the exact scrubbed text that is sent.
                sample["message"] = TruncateUtf8(TelemetryScrub.ScrubString(StripLocal(message), false, false), MessageBytes);
            }

            if (Str(sample["code"]) is { } code)
            {
                sample["code"] = TruncateUtf8(TelemetryScrub.ScrubString(code, false, false), CodeBytes);
            }

            if (sample["frames"] is JsonArray frames)
            {
                var normalized = new JsonArray();
                // Only the first 50 entries are looked at. Unusable frames are then dropped, so
                // fewer than 50 may remain.
                foreach (var frame in frames.Take(Frames))
                {
                    var f = NormalizeFrame(frame);
                    if (f is not null)
                    {
                        normalized.Add(f);
                    }
                }
                sample["frames"] = normalized;
            }
        }

        if (clone["context"] is JsonObject context)
        {
            // The keys are copied first because the loop writes back into the same object.
            foreach (var key in context.Select(p => p.Key).ToList())
            {
                if (Str(context[key]) is { } value)
                {
                    context[key] = TruncateUtf8(
                        TelemetryScrub.ScrubString(value, false, false),
                        ContextFieldBytes);
                }
            }
        }

        if (clone["provenance"] is JsonObject provenance)
        {
            // These provenance fields are always removed before the event is queued or written.
            provenance.Remove("test");
            provenance.Remove("originTrust");
        }

        return clone;
    }

    /// <summary>Keep only sourceId/module/function/line/column/inApp, each
    /// scrubbed and capped. A frame with no usable field → null.</summary>
    public static JsonObject? NormalizeFrame(JsonNode f)
    {
        if (f is not JsonObject obj)
        {
            return null;
        }

        var p = new JsonObject();
        if (Field(obj["sourceId"]) is { } path)
        {
            p["sourceId"] = TruncateUtf8(
                SanitizeFramePath(TelemetryScrub.ScrubString(path, true, false)), FrameFieldBytes);
        }
        if (Field(obj["module"]) is { } module)
        {
            p["module"] = TruncateUtf8(SanitizeFramePath(module), FrameFieldBytes);
        }
        if (Field(obj["function"]) is { } fn)
        {
            p["function"] = fn;
        }
        if (NonNegInt(obj["line"]) is { } line)
        {
            p["line"] = line;
        }
        if (NonNegInt(obj["column"]) is { } column)
        {
            p["column"] = column;
        }
        if (obj["inApp"] is JsonValue iv && iv.TryGetValue<bool>(out var inApp))
        {
            p["inApp"] = inApp;
        }

        return p.Count > 0 ? p : null;
    }

    private static string? Field(JsonNode? v)
    {
        var s = Str(v);
        string? cut;
        // A string that truncates to empty counts as absent, so the frame does not get an empty
        // field.
        return s is not null && (cut = TruncateUtf8(s, FrameFieldBytes)).Length > 0 ? cut : null;
    }

    // ===== transport / publication contract ==================================

    /// <summary>Read one platform key from one public telemetry policy
    /// projection snapshot. Unknown string values read as shadow, and so do
    /// expired, future-issued, over-long and malformed snapshots.</summary>
    public static TelemetryMode ReadPublicMode(JsonNode raw, string key, long now)
    {
        if (raw is not JsonObject obj || Int(obj["v"]) != 1)
        {
            return TelemetryMode.Shadow;
        }
        if (IsoMs(obj["issuedAt"]) is not { } issued || IsoMs(obj["expiresAt"]) is not { } expires)
        {
            return TelemetryMode.Shadow;
        }
        // Snapshots issued more than 5 minutes in the future, already expired, or lasting longer
        // than 24 hours read as shadow.
        if (issued > now + ProjectionSkewMs || expires <= now || expires - issued > ProjectionMaxTtlMs)
        {
            return TelemetryMode.Shadow;
        }

        return obj["flags"] is JsonObject flags && Str(flags[key]) is { } value
            ? value switch
            {
                "off" => TelemetryMode.Off,
                "enforce" => TelemetryMode.Enforce,
                _ => TelemetryMode.Shadow,
            }
            : TelemetryMode.Shadow;
    }

    /// <summary>Each shipping SDK's platform-flag name. "server" maps to the
    /// SAME serverBridge key as "bridge".</summary>
    public static string PlatformFlagOf(string sdk) => sdk switch
    {
        "web" => "telemetryV2.web",
        "android" => "telemetryV2.android",
        "ios" => "telemetryV2.ios",
        SdkName => PlatformFlag,
        "bridge" or "server" => "telemetryV2.serverBridge",
        _ => "telemetryV2." + sdk,
    };

    /// <summary>Choose this launch's transport from the one pinned projection
    /// snapshot. V2 ships only when EVERY gate reads enforce and no downgrade is
    /// in force; otherwise v1 is sent. Off specifically drains without writes.</summary>
    public static TelemetryTransportPlan ChooseTransport(
        JsonNode projection,
        string sdk,
        long now,
        long downgradedUntil = 0)
    {
        var gates = new[]
        {
            ReadPublicMode(projection, ContractFlag, now),
            ReadPublicMode(projection, IngestFlag, now),
            ReadPublicMode(projection, PlatformFlagOf(sdk), now),
        };
        if (gates.All(m => m == TelemetryMode.Enforce))
        {
            // Even with every gate on enforce, an active downgrade after a 404/405 keeps v1 until
            // downgradedUntil has passed.
            return downgradedUntil <= now
                ? new TelemetryTransportPlan("v2", false, "enforce")
                : new TelemetryTransportPlan("v1", true, "receiver-without-v2");
        }
        // A single "off" gate wins over shadow and stops shadow writes.
        return gates.Contains(TelemetryMode.Off)
            ? new TelemetryTransportPlan("v1", false, "off")
            : new TelemetryTransportPlan("v1", true, "shadow");
    }

    // ===== priority / time / mechanism helpers ===============================

    public static TelemetryPriority PriorityOf(string level) => level switch
    {
        "fatal" => TelemetryPriority.Critical,
        "warning" => TelemetryPriority.Notice,
        "info" or "debug" => TelemetryPriority.Diagnostic,
        _ => TelemetryPriority.Error,
    };

    public static string PriorityName(TelemetryPriority p) => p switch
    {
        TelemetryPriority.Critical => "critical",
        TelemetryPriority.Notice => "notice",
        TelemetryPriority.Diagnostic => "diagnostic",
        _ => "error",
    };

    public static TelemetryPriority ParsePriority(string s) => s switch
    {
        "critical" => TelemetryPriority.Critical,
        "notice" => TelemetryPriority.Notice,
        "diagnostic" => TelemetryPriority.Diagnostic,
        _ => TelemetryPriority.Error,
    };

    private static readonly string[] Mechanisms =
    [
        "js-error", "js-rejection", "render", "chunk-load",
        "java-crash", "dotnet-crash", "os-exit", "native-crash", "hang", "http", "explicit",
    ];

    /// <summary>Map a mechanism to one the backend knows; the .NET runtime's
    /// own mechanism string is not sent verbatim.</summary>
    public static string MechanismOf(string mechanism, string kind)
    {
        if (kind == "http")
        {
            return "http";
        }
        if (mechanism == "dotnet.unhandled")
        {
            return "dotnet-crash";
        }

        // Any unknown mechanism is sent as "explicit", so the backend only ever gets values from
        // this list.
        return Mechanisms.Contains(mechanism) ? mechanism : "explicit";
    }

    /// <summary>UTC ISO-8601 to millisecond precision, literal Z.</summary>
    public static string Iso(long ms)
    {
        return DateTimeOffset.FromUnixTimeMilliseconds(ms)
            .UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    }

    // ===== JSON value shapes =================================================

    internal static long? IsoMs(JsonNode? v)
    {
        var s = Str(v);
        // The strict pattern rejects offsets and non-Z forms before the parse, so only UTC strings
        // ending in literal Z are read.
        return s is null || !IsoRe.IsMatch(s)
            ? null
            : DateTimeOffset.TryParse(
                s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
                ? d.ToUnixTimeMilliseconds()
                : null;
    }

    internal static string? Str(JsonNode? v) => v is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : null;

    internal static long? Int(JsonNode? v)
    {
        if (v is not JsonValue jv)
        {
            return null;
        }
        if (jv.TryGetValue<long>(out var l))
        {
            return l;
        }
        if (jv.TryGetValue<int>(out var i))
        {
            return i;
        }
        // Whole-valued doubles such as 2.0 are accepted, while 2.5 gives null.
        return jv.TryGetValue<double>(out var d) && Math.Abs(d - Math.Round(d)) < 1e-9 ? (long)d : null;
    }

    private static long? NonNegInt(JsonNode? v) =>
        Int(v) is { } i && i >= 0 ? i : null;

    /// <summary>16 random base-36 characters for record and batch ids.</summary>
    public static string NewId(string prefix)
    {
        const string alphabet = "0123456789abcdefghijklmnopqrstuvwxyz";
        var sb = new StringBuilder(prefix);
        for (var i = 0; i < 16; i++)
        {
            // A cryptographic RNG is used, so concurrent processes do not create matching ids from
            // a shared seed.
            sb.Append(alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]);
        }

        return sb.ToString();
    }
}
