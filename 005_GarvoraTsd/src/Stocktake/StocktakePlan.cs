using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Garvora.Sync;

namespace Garvora.Tsd.Stocktake;

public sealed record StCountOp
{
    public StCountOp(string countOpId, string productId, double countedQty, string at,
        string? cell = null, string? zone = null, string? baseRev = null)
    {
        // countedQty nonneg, max 1,000,000, finite
        if (countedQty < 0 || countedQty > 1_000_000 || !double.IsFinite(countedQty))
            throw new ArgumentException("countedQty out of range");
        CountOpId = countOpId; ProductId = productId; CountedQty = countedQty;
        At = at; Cell = cell; Zone = zone; BaseRev = baseRev;
    }

    public string CountOpId { get; }
    public string ProductId { get; }
    public double CountedQty { get; }
    public string At { get; }
    public string? Cell { get; }
    public string? Zone { get; }
    public string? BaseRev { get; }

    public JsonObject ToJson() => TsdJson.Obj(
        ("countOpId", CountOpId), ("productId", ProductId), ("cell", Cell), ("zone", Zone),
        ("countedQty", TsdJson.Number(CountedQty)), ("baseRev", BaseRev), ("at", At));

    public StEvent ToEvent(string sub, bool pending = true)
        => new(CountOpId, ProductId, null, Cell, Zone, At, CountedQty, null, BaseRev, sub, pending);
}

public static class StocktakePlan
{
    /// <summary>
    /// Recount: a count op for the target slot plus a zero-count for every other slot of the same product.
    /// A slot is the target when its cell and zone match; under rule "last-recount" the cell alone decides
    /// and all ops carry no zone.
    /// </summary>
    public static IReadOnlyList<StCountOp> Recount(string productId, double qty, IReadOnlyList<StSlot> slots,
        string rule, string? targetCell, string? targetZone, string at, string baseRev, Func<string> newId)
    {
        // last-recount ignores product zones: target op carries no zone.
        bool lastRecount = rule == "last-recount";
        string? effTargetZone = lastRecount ? null : targetZone;
        // The target op is always first, even when no slot matches the target, so the recount
        // always records the new quantity.
        var ops = new List<StCountOp> { new StCountOp(newId(), productId, qty, at, targetCell, effTargetZone, baseRev) };
        foreach (StSlot s in slots)
        {
            if (s.ProductId != productId) continue;
            // Null and empty cell or zone compare equal here, so a slot with no cell matches a
            // target with no cell.
            if ((s.Cell ?? "") == (targetCell ?? "")
                && (lastRecount || (s.Zone ?? "") == (effTargetZone ?? ""))) continue;
            // Every other slot of the product is zeroed, so after applying the ops the product's
            // total equals qty.
            ops.Add(new StCountOp(newId(), productId, 0, at, s.Cell,
                lastRecount ? null : s.Zone, baseRev));
        }
        return ops;
    }

    public static StCountOp Baseline(string productId, string? cell, string? zone,
        long firstScanAtMs, Func<string> newId)
    {
        // One millisecond before the first scan, e.g. scan at 1000 gives baseline at 999, so the
        // zero baseline orders before that scan.
        string tBase = Envelope.IsoUtc(firstScanAtMs - 1);
        // BaseRev is set to the same timestamp as At.
        return new StCountOp(newId(), productId, 0, tBase, cell, zone, tBase);
    }
}
