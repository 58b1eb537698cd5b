/*
 * Serializes entries into frames shaped {"t":kind,"entries":[...]} and yields them lazily, closing
 * each frame when it reaches the entry count or would pass the byte limit.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace Garvora.Sync;

/// <summary>
/// 把条目写成 v1 entries 帧,帧体为无换行 JSON。纯格式化,无 IO。
/// </summary>
public static class LanFrames
{
    /// <summary>默认单帧字节上限。</summary>
    public const int DefaultBatchBytes = 1024 * 1024;
    /// <summary>单条 Payload 上限(4032 KiB)。</summary>
    public const int MaxEntryBytes = 4_128_768;

    /// <summary>
    /// 按条数+总字节切分成若干帧。单条超上限记一次 oversized 回调并丢弃,不进任何帧。
    /// </summary>
    public static IEnumerable<string> Split(
        string kind,
        IEnumerable<(long? V, LanEntry E)> items,
        int maxCount,
        int maxBytes,
        Action<LanEntry>? oversized = null)
    {
        var head = "{\"t\":" + JsonText.Quote(kind) + ",\"entries\":[";
        var sb = new StringBuilder(head);
        int inFrame = 0;
        long bytesInFrame = 0;
        foreach (var (v, e) in items)
        {
            var node = e.ToJson();
            // The optional number is attached to each entry's JSON as "n".
            if (v.HasValue) node["n"] = JsonValue.Create(v.Value);
            var text = LanJson.Write(node);
            var size = Encoding.UTF8.GetByteCount(text);
            if (size > MaxEntryBytes)
            {
                oversized?.Invoke(e);
                continue;
            }
            // A frame always takes its first entry, so one entry larger than maxBytes still goes
            // out alone, and a maxCount below 1 acts as 1. For example, with maxBytes 100, a frame
            // at 60 bytes and a 45-byte entry, 60+45+1 exceeds 100, so the frame closes.
            if (inFrame > 0 && (inFrame >= Math.Max(1, maxCount) || bytesInFrame + size + 1 > maxBytes))
            {
                yield return sb.Append("]}").ToString();
                sb = new StringBuilder(head);
                inFrame = 0;
                bytesInFrame = 0;
            }
            if (inFrame > 0) sb.Append(',');
            sb.Append(text);
            inFrame++;
            // Each entry adds one extra byte for its comma; the head and the closing "]}" are not
            // counted.
            bytesInFrame += size + 1;
        }
        if (inFrame > 0) yield return sb.Append("]}").ToString();
    }
}
