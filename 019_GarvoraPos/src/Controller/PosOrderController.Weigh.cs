using System;
using System.Collections.Generic;
using System.Threading;
using Garvora.Orders.Hall;
using Garvora.Pos.Catalog;
using Garvora.Pos.Scale;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
    /// The host's zone is open: ask it for a weight instead of adding.
    public event Action<PosWeighRequest> WeighRequested;

    /// A host with a measurement window calls this while that window is open.
    public IDisposable AttachWeighScreen()
    {
        // This is a counter, not a flag. Weighing stays available until every returned handle is
        // disposed.
        Interlocked.Increment(ref _weighScreens);
        return new Detach(() => Interlocked.Decrement(ref _weighScreens));
    }

    /// The item's own weight flag, or its price mirror's.
    public bool IsSoldByWeight(CdnMenuItem item)
    {
        // SoldByWeight is nullable, and null counts as not sold by weight.
        if (item.SoldByWeight == true) return true;
        var mirror = _priceMirrors.GetValueOrDefault(item.Id);
        return mirror != null && mirror.SoldByWeight == true;
    }

    internal bool TryOpenWeigh(CdnMenuItem item)
    {
        // CompareExchange with 0,0 is an atomic read. It only ever writes 0 over 0, so the count
        // never changes.
        if (Interlocked.CompareExchange(ref _weighScreens, 0, 0) <= 0
            || WeighRequested == null || !IsSoldByWeight(item)) return false;
        // The host receives the price dated at PointDate after the mirror adjustment.
        double priced = CatalogPrice.WithPriceOn(item, PointDate()).Price;
        double passes = CatalogPrice.PosListPrice(
            priced, _priceMirrors.GetValueOrDefault(item.Id));
        // The null-conditional call covers a handler removed after the check above.
        WeighRequested?.Invoke(new PosWeighRequest(item, item.Name, passes));
        return true;
    }

    /// The host's confirm, validated here.
    public bool ConfirmWeigh(PosWeighRequest request, double kg)
    {
        if (T.Submitting) return false;
        double weight = PosWeighInput.RoundKg(kg);
        // Rounding happens before the check. NaN, infinity, zero, negatives and anything above
        // 999.999 kg are rejected, as is any weight while the ticket is submitting.
        if (!double.IsFinite(weight) || weight <= 0 || weight > 999.999)
            return false;
        AddLine(request.Item, EmptyVariants, Array.Empty<string>(), weight,
                false, null, true, null, null, null, null);
        return true;
    }
}
