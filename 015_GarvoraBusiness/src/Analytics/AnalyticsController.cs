/*
 * Holds loaded finance facts for an analytics view and derives period- and location-filtered
 * summaries from them on demand. The caller supplies the loader delegate, and RefreshAsync skips
 * loading once facts exist unless forced. The Changed event tells listeners to re-read Facts,
 * Loading, Empty, Period or LocationId. Changing the period or location only raises Changed, and
 * the summaries are recomputed from the facts already loaded.
 */
using Garvora.Business.Data;
using Garvora.Core.Models;
using Garvora.Core.Storage;
using Garvora.Core.Staff;

namespace Garvora.Business.Analytics;
/// <summary>⚠️ Анализ финансов.</summary>
public sealed class AnalyticsController
{
    private readonly Func<IReadOnlyList<string>, CancellationToken, Task<FinanceFacts>> Load;
    private readonly Action<Exception>? OnError;

    public AnalyticsController(Func<IReadOnlyList<string>, CancellationToken, Task<FinanceFacts>> load,
                               Action<Exception>? onError = null)
    { Load = load; OnError = onError; Period = FinanceMath.Period.D30; LocationId = ""; }

    public FinanceFacts? Facts { get; private set; }
    public bool Loading { get; private set; }
    public bool Empty { get; private set; }
    public FinanceMath.Period Period { get; private set; }
    public string LocationId { get; private set; }
    public event Action? Changed;

    public void SetPeriod(FinanceMath.Period period) { if (Period != period) { Period = period; Changed?.Invoke(); } }
    public void SetLocation(string locationId) { if (LocationId != locationId) { LocationId = locationId; Changed?.Invoke(); } }

    /// <summary>Summary за текущий период с фильтром по точке.</summary>
    public FinanceMath.Summary? Summary(DateOnly today, Func<string, string> currencyOf)
        => Facts is null ? null : FinanceMath.Summarize(Facts, FinanceMath.PeriodRange(Period, today), currencyOf, LocationId);

    /// <summary>Сравнение за сегодня — только для периода сегодня.</summary>
    public FinanceMath.TodayCompare? TodayCompare(DateOnly today, int nowHour, Func<string, string> currencyOf)
        => Period == FinanceMath.Period.Today && Facts is { } f
            ? FinanceMath.Today(f, today, nowHour, currencyOf, LocationId) : null;

    public async Task RefreshAsync(IReadOnlyList<string> locationIds, bool force = false, CancellationToken ct = default)
    {
        // A load already in flight is not restarted. Once facts exist, a refresh is skipped unless
        // force is set. After a failed first load Facts is still null, so the next call tries
        // again.
        if (Loading) return;
        if (Facts is not null && !force) return;
        Loading = true; Empty = false; Changed?.Invoke();
        FinanceFacts? facts = null;
        // If cancellation comes through ct, Loading is cleared and the method returns without
        // raising Changed. Any other exception goes to OnError and leaves facts null.
        try { facts = await Load(locationIds, ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { Loading = false; return; }
        catch (Exception ex) { OnError?.Invoke(ex); }
        // Empty becomes true only when nothing has ever loaded. A failed refresh over earlier
        // facts keeps those facts and reports not empty.
        if (facts is null) Empty = Facts is null; else Facts = facts;
        Loading = false; Changed?.Invoke();
    }
}
