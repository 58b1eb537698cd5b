using Garvora.Core.Platform;
using Garvora.Sync;
namespace Garvora.Pos.Offline;

/// <summary>
/// «正在為訂單排隊送出：剩 N · 約 M 分鐘送完»。
///
/// 來源是每輪 drain 結束時的在隊量。
///
/// **設備本機、行程生命週期、不寫檔。** 它回答的是「這台設備的 outbox 現在還剩幾筆、
/// 按目前節奏再多久」——重開 POS 那筆進度就歸零。
/// Unknown == 沒有，不是一個數字。
/// </summary>
public sealed class DrainProgress
{
    /// <summary>在隊量達此筆數才顯示進度列。</summary>
    public const int ShowFrom = 50;
    /// <summary>
    /// The rate is measured over at most the last ten minutes of points; older points are dropped
    /// once newer ones cover the window.
    /// </summary>
    public const long RateWindowMs = 600_000;
    /// <summary>
    /// A rate from less than thirty seconds of data is withheld, so one quick round cannot show a
    /// wild speed.
    /// </summary>
    public const long MinRateSpanMs = 30_000;

    private readonly object _lock = new();
    /// <summary>
    /// Each point keeps the cumulative done count at that moment, so the rate is done-now minus
    /// done-then over the elapsed time.
    /// </summary>
    private readonly Queue<(long At, int Waiting, long PerataDone)> _points = new();
    private int _total;
    private int _lastWaiting;
    /// <summary>累積在隊量每次減少的量。</summary>
    private long _doneTotal;

    /// <summary>每輪 drain 結束呼叫：把本輪的 Waiting 納入。
    /// Waiting==0 表排空，計數歸零。</summary>
    public void Observe(long nowMs, int waiting)
    {
        lock (_lock)
        {
            // An empty queue ends the drain period; everything resets so the next outage starts
            // its own total and rate.
            if (waiting <= 0)
            {
                _points.Clear();
                _total = 0;
                _lastWaiting = 0;
                _doneTotal = 0;
                return;
            }
            // Only drops in the waiting count add to done; new orders arriving raise waiting
            // without undoing progress.
            if (waiting < _lastWaiting) _doneTotal += _lastWaiting - waiting;
            // Total is the largest waiting count seen since the last reset, e.g. 120 then 80 then
            // 150 gives 150.
            if (_total == 0 || waiting > _total) _total = Math.Max(_total, waiting);
            _lastWaiting = waiting;
            _points.Enqueue((nowMs, waiting, _doneTotal));
            while (_points.Count > 2 && nowMs - _points.Peek().At > RateWindowMs) _points.Dequeue();
        }
    }

    /// <summary>
    /// With nothing waiting the view is all zero with no rate or ETA.
    /// </summary>
    public DrainView View(long nowMs, bool online)
    {
        lock (_lock)
        {
            if (_lastWaiting <= 0) return new DrainView(0, 0, null, null);
            double? perMin = null;
            // Two points are needed and the oldest must be at least thirty seconds old; e.g. 40
            // done over 120000 ms gives 20 per minute.
            if (_points.Count >= 2)
            {
                var p = _points.Peek();
                long span = nowMs - p.At;
                if (span >= MinRateSpanMs)
                    perMin = (_doneTotal - p.PerataDone) * 60_000.0 / span;
            }
            long? eta = null;
            // ETA 需「在線」且速率為正 → 保證 eta > nowMs。
            // PerMinute（原始速率）不因 ETA 守衛而隱藏。
            if (online && perMin is > 0)
                eta = nowMs + (long)Math.Ceiling(_lastWaiting / perMin.Value * 60_000);
            // Total never reports below Waiting, so Done is never negative.
            return new DrainView(_lastWaiting, Math.Max(_total, _lastWaiting), perMin, eta);
        }
    }
}

/// <summary>佇列快照：是否應顯示進度列的閾值判斷 + 數值。</summary>
/// <param name="Waiting">剩餘筆數（上輪 drain 結束時的觀測值）。0 = 已送完。</param>
/// <param name="Total">本段排空期間見過的最大在隊量。</param>
/// <param name="PerMinute">近期送出速率（筆/分，滑動窗口）。null 表還沒樣本。</param>
/// <param name="EtaMs">預估送完時刻 = <c>nowMs + Waiting / PerMinute</c>。null 表離線或速率未知。</param>
public sealed record DrainView(int Waiting, int Total, double? PerMinute, long? EtaMs)
{
    /// <summary>
    /// Clamped at zero in case a caller builds a view with Waiting above Total.
    /// </summary>
    public int Done => Math.Max(0, Total - Waiting);

    /// <summary>剩餘筆數達 <see cref="DrainProgress.ShowFrom"/> 才顯示進度列。</summary>
    public bool Visible => Waiting >= DrainProgress.ShowFrom;
}
