namespace Garvora.Tsd.Batches;

/// <summary>
/// The selling policy, read from the setting <c>fefo</c>. <c>"soft"</c> (the default) means a
/// hint and a confirmation. <c>"strict"</c> blocks the movement. <c>"off"</c> means the hint is
/// not raised.
/// </summary>
public static class FefoPolicies
{
  /// <summary>
  /// A missing setting or any unrecognised value falls back to Soft.
  /// </summary>
  public static FefoPolicy Of(TsdSettings? settings) => settings?.String("fefo", "soft") switch
  {
    "off" => FefoPolicy.Off,
    "strict" => FefoPolicy.Strict,
    _ => FefoPolicy.Soft,
  };

  /// <summary>
  /// This is the inverse of Of, so writing a policy and reading it back gives the same policy.
  /// </summary>
  public static string Wire(this FefoPolicy p) => p switch
  {
    FefoPolicy.Off => "off",
    FefoPolicy.Strict => "strict",
    _ => "soft",
  };
}

/// <summary>
/// One decision about lot selection, closed.
/// </summary>
public abstract record FefoVerdict
{
  /// <summary>
  /// The private constructor limits subclasses to the nested records, which keeps the switch in
  /// Event exhaustive.
  /// </summary>
  private FefoVerdict() { }

  /// <summary>
  /// A shared instance, so callers do not allocate a None for every silent check.
  /// </summary>
  public static FefoVerdict NoneValue { get; } = new None();

  /// <summary>Nothing to say about lots.</summary>
  public sealed record None : FefoVerdict;

  /// <summary>The FEFO lot; <c>Writeoff</c> when the movement is a writeoff.</summary>
  public sealed record Next(SnapLot Lot, bool Writeoff) : FefoVerdict;

  /// <summary>A lot of the product expires sooner than the chosen one. Informs unless strict.</summary>
  public sealed record Earlier(SnapLot First, bool Strict) : FefoVerdict;

  /// <summary>The chosen lot has stopped being sellable. Admits unless strict.</summary>
  public sealed record Expired(bool Strict) : FefoVerdict;

  /// <summary>Whether the verdict blocks the movement: an earlier or expired lot under strict policy.</summary>
  public bool Blocks => this is Earlier { Strict: true } or Expired { Strict: true };

  /// <summary>The audit class this verdict journals as, if any.</summary>
  public TsdScanEventClass? Event => this switch
  {
    Earlier e => e.Strict ? TsdScanEventClass.Blocked : TsdScanEventClass.Fefo,
    Expired e => e.Strict ? TsdScanEventClass.Blocked : TsdScanEventClass.Expired,
    _ => null,
  };
}

public static class Fefo
{
  /// <summary>Movements that ship stock out.</summary>
  public static IReadOnlySet<TsdOperationKind> Shipping { get; } = new HashSet<TsdOperationKind>
  {
    TsdOperationKind.TransferOut,
    TsdOperationKind.Picking,
  };

  /// <summary>Movements that deplete a lot.</summary>
  public static IReadOnlySet<TsdOperationKind> Consuming { get; } = new HashSet<TsdOperationKind>
  {
    TsdOperationKind.TransferOut,
    TsdOperationKind.Picking,
    TsdOperationKind.Writeoff,
    TsdOperationKind.Return,
  };

  /// <summary>
  /// Whether a lot is the one a scanned code identifies. A given ISO expiry must match the
  /// lot's expiry date, and a lot code must match the lot. Lots without a date compare the
  /// local day of their expiry instant.
  /// </summary>
  public static bool Matches(SnapLot l, string? lot, string? expiry, TimeZoneInfo? zone = null)
  {
    // A whitespace-only lot code counts as no code.
    var lotCode = lot?.Trim() is { Length: > 0 } t ? t : null;
    // An expiry that is not an ISO date is ignored, not compared.
    var isoExpiry = LotDates.IsIsoDate(expiry) ? expiry : null;
    // A scan with neither a code nor a usable expiry identifies no lot.
    if (lotCode is null && isoExpiry is null) return false;
    // A lot with a null code compares as empty, so it can never equal the trimmed, non-empty code.
    if (lotCode is not null && (l.LotCode ?? "") != lotCode) return false;
    if (isoExpiry is null) return true;
    // The fallback uses the same minus-one-millisecond step as LastDay, so a midnight instant
    // matches the previous day's ISO date.
    return l.ExpiryDate is { } d
      ? d == isoExpiry
      : l.ExpiresAtMs is { } ms && LotDates.Iso(LotDates.LocalDay(ms - 1, zone ?? TimeZoneInfo.Local)) == isoExpiry;
  }

  /// <summary>
  /// The first-expiring active lot of the product, in <see cref="Order"/>. Returns
  /// <see langword="null"/> when the product has no such lot. Expired lots are excluded
  /// unless the movement is a writeoff.
  /// </summary>
  public static SnapLot? Next(TsdOperationKind kind, string productId, IReadOnlyList<SnapLot> lots,
    long nowMs, TimeZoneInfo? zone = null) =>
      lots.Where(l => l.ProductId == productId && l.State == "active")
          .Where(l => kind == TsdOperationKind.Writeoff || !LotClock.Expired(l, nowMs, zone))
          .OrderBy(l => l, Order).FirstOrDefault();

  /// <summary>The comparator behind FEFO ordering. Lots are ordered by effective instant, falling
  /// back to best-before, then by received instant, with the id as a stable tiebreaker.</summary>
  public static IComparer<SnapLot> Order { get; } = Comparer<SnapLot>.Create((a, b) =>
  {
    var c = DatedAt(a).CompareTo(DatedAt(b));
    if (c != 0) return c;
    c = (a.ReceivedAtMs ?? long.MaxValue).CompareTo(b.ReceivedAtMs ?? long.MaxValue);
    // The ordinal id comparison keeps the order total and stable when every instant ties.
    return c != 0 ? c : string.CompareOrdinal(a.Id, b.Id);
  });

  /// <summary>The instant FEFO dates a lot by: effective, else best-before. Lots with neither take
  /// long.MaxValue, so they sort after every dated lot.</summary>
  private static long DatedAt(SnapLot l) => l.EffectiveAtMs ?? l.BestBeforeAtMs ?? long.MaxValue;

  /// <summary>
  /// The one FEFO decision for a picked lot code and expiry. It is silent for movements that
  /// do not deplete stock, under the off policy, and for products without active or on-hold lots.
  /// </summary>
  public static FefoVerdict Check(TsdOperationKind kind, string productId, string? lot, string? expiry,
    IReadOnlyList<SnapLot> lots, FefoPolicy policy, long nowMs, TimeZoneInfo? zone = null)
  {
    // Writeoff and Return are consuming but not shipping. They skip the expiry and earlier-lot
    // checks below and can only receive a Next prompt.
    if (!Consuming.Contains(kind) || policy == FefoPolicy.Off) return FefoVerdict.NoneValue;
    var candidates = lots.Where(l => l.ProductId == productId
      && (l.State == "active" || l.State == "on_hold")).ToList();
    if (candidates.Count == 0) return FefoVerdict.NoneValue;
    // A scan with a blank code and a blank expiry yields an empty selection, which leads to the
    // prompt path.
    var selection = string.IsNullOrWhiteSpace(lot) && string.IsNullOrWhiteSpace(expiry)
      ? new List<SnapLot>()
      : candidates.Where(l => Matches(l, lot, expiry, zone)).OrderBy(l => l, Order).ToList();
    if (selection.Count > 0 && Shipping.Contains(kind))
    {
      var strict = policy == FefoPolicy.Strict;
      // A dated lot stops being sellable at the start of the day after its expiry date.
      var sellable = selection.Where(l => !LotClock.Expired(l, nowMs, zone)).ToList();
      // Every lot matching the scan has passed its boundary.
      if (sellable.Count == 0) return new FefoVerdict.Expired(strict);
      // Candidates include on-hold lots, but Next keeps only active ones, so the suggested first
      // lot is always active.
      var first = Next(kind, productId, candidates, nowMs, zone);
      if (first is not null && !sellable.Contains(first))
      {
        // Both lots are dated as Order dates them. A lot with neither instant counts as latest
        // and no Earlier verdict is raised.
        var a = DatedAt(first);
        // Selection was sorted by Order, so sellable[0] is the earliest-ordered sellable match.
        var b = DatedAt(sellable[0]);
        if (a < b) return new FefoVerdict.Earlier(first, strict);
      }
      return FefoVerdict.NoneValue;
    }
    // Without a selection, prompt only when there is a real lot to take instead.
    if (selection.Count > 0) return FefoVerdict.NoneValue;
    // With fewer than two active lots there is no other lot to suggest.
    if (candidates.Count(l => l.State == "active") < 2) return FefoVerdict.NoneValue;
    if (Next(kind, productId, lots, nowMs, zone) is { } next) return new FefoVerdict.Next(next, kind == TsdOperationKind.Writeoff);
    return FefoVerdict.NoneValue;
  }
}

/// <summary>
/// What an operator was told about a picked lot.
/// </summary>
public sealed record FefoHint(FefoHintKind Kind, string? Lot, string? LastDay, bool Warning);
