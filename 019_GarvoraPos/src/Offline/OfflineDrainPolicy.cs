using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Offline;

/// <summary>
/// 離線隊列 drain 的<b>純決策</b>：何時值得出門、退回多久、錯誤是啥意思。
///
/// 抽成純函數，讓退避、錯誤分類、卡單判定都能單獨測試，
/// 不必帶起 HTTP 與 store。
/// </summary>
public static class OfflineDrainPolicy
{
    /// <summary>第一次只等半分鐘，之後翻倍，上限五分鐘——正常連線抖動自癒，
    /// 長斷線不洗 log 也不燒流量。</summary>
    public const long FirstRetryMs = 30_000;
    /// <summary>
    /// Reached from the fifth failure on: 30, 60, 120, 240, then 300 seconds.
    /// </summary>
    public const long MaxRetryMs = 300_000;

    /// <summary>
    /// Only non-network failures count toward stuck; network errors can repeat without limit.
    /// </summary>
    public const int StuckAfterAttempts = 3;   // 判定卡單的重試次數門檻

    /// <summary>該輪值不值得出門——<b>登入、連線、有單、可信任任何一項不成立就別開口</b>。
    /// <paramref name="trusted"/> 由呼叫端另決。</summary>
    public static bool MayDrain(bool signedIn, bool online, int queued, bool trusted) =>
        signedIn && online && queued > 0 && trusted;

    /// <summary>第 <paramref name="failures"/> 次再試 = min(30 秒·2^(failures-1), 5 分)。
    /// 0/負 = 立即再試。</summary>
    public static long RetryDelayMs(int failures)
    {
        if (failures <= 0) return 0;
        // Capping the shift at 10 keeps 30000 shifted left within a long even for huge failure
        // counts.
        int step = Math.Min(failures - 1, 10);          // 10 步已過 cap 很多倍——繼續增長只是整數溢位誘因
        return Math.Min(FirstRetryMs << step, MaxRetryMs);
    }

    /// <summary>下一輪的連續失敗數。<paramref name="remaining"/> = 0 → 歸零；
    /// 有送出（<paramref name="delivered"/> &gt; 0）→ 1；
    /// 一筆都沒送出 → <paramref name="prev"/> + 1。</summary>
    public static int NextFailures(int prev, int delivered, int remaining)
    {
        if (remaining <= 0) return 0;
        // Any delivery restarts backoff at one failure, i.e. a 30 second wait, rather than zero.
        return delivered > 0 ? 1 : Math.Max(prev, 0) + 1;
    }

    /// <summary>網路類錯誤：該停、會自動癒。</summary>
    public static bool IsNetworkError(string? error)
    {
        string e = (error ?? "").Trim().ToLowerInvariant();
        // Blank or missing error text counts as network, so such orders stop the round and never
        // become stuck.
        if (e.Length is 0) return true;   // 沒給原因視為網路類
        // Matching is substring on lowercase text, so a broad marker like "connection" also
        // matches server messages containing that word.
        return NetworkMarkers.Any(m => e.Contains(m, StringComparison.Ordinal));
    }

    /// <summary>只有網路類錯誤會讓這輪 drain 提早停下——
    /// 本身有毛病的單不該擋住後面的單。</summary>
    public static bool StopDrainOn(string? error) => IsNetworkError(error);

    /// <summary>卡單判定：已隔離，或重試次數達門檻且最後錯誤不是網路類。</summary>
    public static bool IsStuck(PendingOrder order) =>
        order.IsQuarantined || (order.Attempts >= StuckAfterAttempts && !IsNetworkError(order.LastError));

    /// <summary>payload 裡的桌次代碼（qrCode 欄）；解析失敗、欄位不在或空白就 null。</summary>
    public static string? TableCodeOf(PendingOrder order)
    {
        try
        {
            // A payload that is valid JSON but not an object yields no table code.
            if (JsonNode.Parse(order.PayloadJson) is not JsonObject payload) return null;
            string? code = Content(payload["qrCode"]);   // 顯式 null 與缺欄位同值。
            return string.IsNullOrWhiteSpace(code) ? null : code;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>錯誤訊息中代表網路類失敗的片段（比對前已轉小寫）。</summary>
    private static readonly string[] NetworkMarkers =
    {
        "unable to resolve host", "no address associated", "unknownhost",
        "timeout", "timed out",
        "failed to connect", "connection", "connect exception", "network",
        "unreachable", "socket", "broken pipe", "unexpected end of stream",
        "ssl", "handshake", "eof",
    };

    /// <summary>把 JSON 值轉成字串：字串取原文；null 或非值節點回 null；其他值取 JSON 文字。</summary>
    internal static string? Content(JsonNode? n) => n is JsonValue v ? v.GetValueKind() switch
    {
        JsonValueKind.String => v.GetValue<string>(),
        JsonValueKind.Null => null,
        _ => v.ToJsonString(),
    } : null;
}
