using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Batches;

/// <summary>One cached unit master as parsed from the snapshot — the resolver's or batch menu's disambiguation source (one table per client — rule 15).
/// Spec TSD-D-30: the concrete unit id, its raw dating values and the service/engine fields. <c>daysLeft</c> is an
/// ENGINE-owned display value and <c>urgency</c>/<c>fefoRank</c> are service-computed rank — none is
/// recomputed on the device (recomputing would contradict the service's filtered rank).</summary>
public sealed record SnapLot(
    string Id,
    string ProductId,
    string State = "active",
    string? LotCode = null,                               // OPERATIONAL id — scanned, replaced, identifies; NEVER dating
    string? ExpiryDate = null,                            // date-only yyyy-MM-dd, LocalDate semantics — the dated concept
    long? ExpiresAtMs = null,                             // expiry instant anchor, render/label only
    long? BestBeforeAtMs = null,                          // printed jar/label datetime — display authority, not dating
    long? EffectiveAtMs = null,                           // recipe-level (product wins), label + urgency anchor
    long? SoonAtMs = null,                                // recipe-level (product wins), TSD display only
    long? ReceivedAtMs = null,                            // REAL lot instant — label
    int? DaysLeft = null, string? Urgency = null, int? FefoRank = null,   // service/engine fields, used verbatim
    double? Qty = null, string? Unit = null);

/// <summary>The wire → <see cref="SnapLot"/> index (resolver and batch menu share it, one snapshot parse per change
/// — rule 15).</summary>
public static class SnapLots
{
    /// <summary>Parse the cached lots blob (array; tolerant per entry, the catalog's parse lesson): unknown/missing
    /// <c>state</c> reads as <c>"active"</c> (non-breaking for daemon builds that predate the key, spec TSD-D-22) — and the canonical machine state is
    /// LOWERCASE, matched EXACTLY every surface: a default for a well-formed value, never a case-folding compare that
    /// hides a casing regression.</summary>
    public static IReadOnlyList<SnapLot> Parse(string? json)
    {
        var arr = TsdJson.ParseArray(json);
        // Invalid or non-array JSON also lands here, because ParseArray is expected to return null
        // for those.
        if (arr == null) return Array.Empty<SnapLot>(); // null → empty, ALWAYS (the memoized boundary relies on it)
        var list = new List<SnapLot>();
        foreach (var item in arr)
        {
            // Non-object elements and entries without productId are skipped, and the rest still
            // parse.
            if (item is not JsonObject o) continue;
            var productId = TsdJson.Str(o, "productId");
            if (productId == null) continue;
            // The fallback id is built from untrimmed lotCode and the raw expiresAt; with both
            // missing it reads "p1::", so two such lots of one product share an id.
            var id = TsdJson.Str(o, "id") ?? $"{productId}:{TsdJson.Str(o, "lotCode")}:{TsdJson.Str(o, "expiresAt")}";
            // Whitespace-only lot codes become empty here and are then stored as null.
            var lotCode = TsdJson.Str(o, "lotCode")?.Trim();      // canonicalized trim, BEFORE options and terms
            // No case folding is done, so "Active" stays distinct from "active".
            var state = TsdJson.Str(o, "state") ?? "active";
            // The raw string is kept only when it is a real calendar day; a datetime or impossible
            // date stores null rather than a partial value.
            var expiryDate = LotDates.ParseDate(TsdJson.Str(o, "expiryDate")) != null
                ? TsdJson.Str(o, "expiryDate")
                : null;
            list.Add(new SnapLot(
                id,
                productId,
                state,
                LotCode: lotCode is { Length: > 0 } ? lotCode : null,
                ExpiryDate: expiryDate,
                ExpiresAtMs: LotDates.ParseInstant(TsdJson.Str(o, "expiresAt")),
                BestBeforeAtMs: LotDates.ParseInstant(TsdJson.Str(o, "bestBeforeAt")),
                EffectiveAtMs: LotDates.ParseInstant(TsdJson.Str(o, "effectiveAt")),
                SoonAtMs: LotDates.ParseInstant(TsdJson.Str(o, "soonAt")),
                ReceivedAtMs: LotDates.ParseInstant(TsdJson.Str(o, "receivedAt")),
                DaysLeft: TsdJson.Int(o, "daysLeft"),
                Urgency: TsdJson.Str(o, "urgency"),
                FefoRank: TsdJson.Int(o, "fefoRank"),
                Qty: TsdJson.Num(o, "qty"),
                Unit: TsdJson.Str(o, "unit")));
        }
        return list;
    }

    /// <summary>One-entry memo: contexts that receive the SAME snapshot `json` string (by reference or by value) get the
    /// SAME parsed list. Bin menu + two policies, but a snapshot changes at most once per action.
    /// The memoized list is reference-stable, so callers must treat it as read-only.</summary>
    private static volatile Tuple<string, IReadOnlyList<SnapLot>>? _memo;

    /// <summary>
    /// A single slot: alternating between two snapshots reparses every time.
    /// </summary>
    public static IReadOnlyList<SnapLot> ParseCached(string? json)
    {
        // Null returns the shared empty array and never touches the memo.
        if (json is null) return Array.Empty<SnapLot>();
        var memo = _memo;
        // The reference check is a fast path; value equality still hits for an equal string built
        // separately.
        if (memo is not null && (ReferenceEquals(memo.Item1, json) || memo.Item1 == json)) return memo.Item2;
        var lots = Parse(json);
        // Publishing the pair as one tuple means readers never pair one json with another's list;
        // concurrent misses may parse twice, and the last write wins.
        _memo = Tuple.Create(json, lots);
        return lots;
    }
}
