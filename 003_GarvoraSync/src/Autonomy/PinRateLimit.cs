/*
 * Throttles PIN attempts per person and across all persons, with state that can be saved and
 * reloaded. Attempt is the only method that changes counts. It first refuses callers still under a
 * lock or delay, then either clears a person's record on success or records a failure against both
 * the person key and the shared key "". Blocked, LockedUntilOf and NextAllowedOf read the same
 * four tables without recording anything, and Snapshot and Restore copy those tables to and from a
 * PinCounterState.
 */
namespace Garvora.Sync.Autonomy;

/// <summary>PIN 試誤節流的一次嘗試</summary>
/// <param name="T">本地單調秒數</param>
/// <param name="Person">人員識別（如 emp-1）</param>
/// <param name="Ok">是否通過</param>
public sealed record PinAttempt(long T, string Person, bool Ok);

/// <summary>試誤節流器持久化狀態;對應 TS <c>PinCounterState</c>,使系統端可跨程序重啟續用節流計數。</summary>
public sealed record PinCounterState
{
    /// <summary>p:{person} / 全域鍵 "" → 失敗時戳清單</summary>
    public Dictionary<string, List<long>> Fails { get; init; } = new(StringComparer.Ordinal);

    /// <summary>p:{person} → 連續失敗次數</summary>
    public Dictionary<string, int> Consecutive { get; init; } = new(StringComparer.Ordinal);

    /// <summary>p:{person} / 全域鍵 "" → localClock 秒（到期自動解除）</summary>
    public Dictionary<string, long> LockedUntil { get; init; } = new(StringComparer.Ordinal);

    /// <summary>p:{person} → 下次允許驗證的 localClock 秒</summary>
    public Dictionary<string, long> NextAllowed { get; init; } = new(StringComparer.Ordinal);
}

/// <summary>
/// PIN 試誤節流：
/// person 鍵（個別操作者失誤不波及他人）＋ 全域鍵 ""（防窮舉 4 碼）。
/// 狀態可經 Snapshot/Restore 持久化，重啟不歸零。
/// </summary>
public sealed class PinCounter
{
    /// <summary>窗 900 秒</summary>
    public const long WindowSec = 900;

    /// <summary>窗內 10 次</summary>
    public const int MaxFailures = 10;

    /// <summary>直接鎖 900 秒</summary>
    public const long LockSec = 900;

    /// <summary>階遞上限 60 秒</summary>
    public const long MaxDelaySec = 60;

    public const string ResOk = "ok";
    public const string ResFail = "fail";
    public const string ResDelayed = "delayed";
    public const string ResLocked = "locked";

    private readonly Dictionary<string, List<long>> _fails = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _consecutive = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _lockedUntil = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _nextAllowed = new(StringComparer.Ordinal);

    private static long Get(Dictionary<string, long> d, string k) => d.TryGetValue(k, out var v) ? v : 0;

    /// <summary>
    /// 記錄一次驗證嘗試;回 ok|fail|delayed|locked。
    /// </summary>
    public string Attempt(PinAttempt a)
    {
        var ck = "p:" + a.Person;
        // A global lock blocks every person, so ten failures spread over several operators within
        // the window lock all of them. Locked and delayed attempts return early and add nothing to
        // any count.
        if (a.T < Get(_lockedUntil, ck) || a.T < Get(_lockedUntil, "")) return ResLocked;
        if (a.T < Get(_nextAllowed, ck)) return ResDelayed;
        if (a.Ok)
        {
            // Success clears only this person's entries. Failures already recorded under the
            // global key stay until they age out of the window.
            _consecutive[ck] = 0;
            _fails.Remove(ck);
            _nextAllowed[ck] = 0;
            return ResOk;
        }
        foreach (var k in new[] { ck, "" })
        {
            if (!_fails.TryGetValue(k, out var list)) _fails[k] = list = new List<long>();
            // Failures at least WindowSec old are dropped first. For example, with failures at T=0
            // and T=900, the first is removed when the second is recorded.
            list.RemoveAll(x => a.T - x >= WindowSec);
            list.Add(a.T);
            // Reaching MaxFailures sets a lock of LockSec from now and empties that key's list, so
            // counting restarts from zero once the lock expires.
            if (list.Count >= MaxFailures) { _lockedUntil[k] = a.T + LockSec; _fails.Remove(k); }
        }
        var c = (_consecutive.TryGetValue(ck, out var cc) ? cc : 0) + 1;
        _consecutive[ck] = c;
        // The delay follows consecutive failures rather than the windowed count. Because a lock
        // does not reset the consecutive count, a person's delay keeps growing after a lock until
        // a success resets it.
        _nextAllowed[ck] = a.T + Delay(c);
        return ResFail;
    }

    /// <summary>
    /// 查詢（不記錄）person 目前是否被節流;回 (locked|delayed, 到期的本地秒)，未節流回 null。
    /// </summary>
    public (string Result, long Until)? Blocked(long t, string person)
    {
        // A lock is reported in preference to a delay, using the later of the person lock and the
        // global lock.
        var uk = LockedUntilOf(person);
        if (t < uk) return (ResLocked, uk);
        var na = NextAllowedOf(person);
        if (t < na) return (ResDelayed, na);
        return null;
    }

    /// <summary>person 的有效鎖到時間（與全域鍵取較晚；無鎖回 0）</summary>
    public long LockedUntilOf(string person) => Math.Max(Get(_lockedUntil, "p:" + person), Get(_lockedUntil, ""));

    /// <summary>person 的下次允許嘗試時間</summary>
    public long NextAllowedOf(string person) => Get(_nextAllowed, "p:" + person);

    /// <summary>取節流狀態表的複本快照（供持久化與診斷；不含 PIN 套件資料）。</summary>
    public PinCounterState Snapshot() => new()
    {
        Fails = _fails.ToDictionary(kv => kv.Key, kv => kv.Value.ToList(), StringComparer.Ordinal),
        Consecutive = new Dictionary<string, int>(_consecutive, StringComparer.Ordinal),
        LockedUntil = new Dictionary<string, long>(_lockedUntil, StringComparer.Ordinal),
        NextAllowed = new Dictionary<string, long>(_nextAllowed, StringComparer.Ordinal),
    };

    /// <summary>由持久快照還原節流狀態表（清空後整表覆寫）。</summary>
    public void Restore(PinCounterState s)
    {
        _fails.Clear();
        // Lists are copied, so later changes to the snapshot object do not reach this counter's
        // state.
        foreach (var (k, v) in s.Fails) _fails[k] = v.ToList();
        _consecutive.Clear();
        foreach (var (k, v) in s.Consecutive) _consecutive[k] = v;
        _lockedUntil.Clear();
        foreach (var (k, v) in s.LockedUntil) _lockedUntil[k] = v;
        _nextAllowed.Clear();
        foreach (var (k, v) in s.NextAllowed) _nextAllowed[k] = v;
    }

    /// <summary>
    /// Failures one and two give 0 s, the third 1 s, then 2, 4, 8, 16 and 32 s, and from the ninth
    /// onward 60 s. The i &gt;= 6 branch matters because C# masks a long shift count to six bits,
    /// so 1L &lt;&lt; 64 would yield 1 rather than a large value.
    /// </summary>
    internal static long Delay(int n)
    {
        if (n < 3) return 0;
        var i = n - 3;
        return i >= 6 ? MaxDelaySec : Math.Min(1L << i, MaxDelaySec);
    }
}
