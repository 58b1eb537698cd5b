using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Garvora.Core.Json;

namespace Garvora.Core.Signal;

/// <summary>
/// Builds standalone signal documents. Most callers use <see cref="SignalDelivery"/>, which applies the same logic.
/// </summary>
public static class SignalFile
{
    /// <summary>Character set used for the random suffix in signal IDs.</summary>
    public const string Base36 = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    /// <summary>Uppercase base-36 random suffix (<c>[0-9A-Z]</c>).</summary>
    public static string RandomBase36(int length = 5)
    {
        Span<char> chars = stackalloc char[length];
        for (int i = 0; i < length; i++)
            chars[i] = Base36[RandomNumberGenerator.GetInt32(Base36.Length)];
        return new string(chars);
    }

    /// <summary>
    /// Signal id <c>{epochMs}_{5-char suffix}</c> — lexicographic order plus a collision-resistant suffix.
    /// </summary>
    public static string SignalId(TimeProvider? time = null) =>
        $"{(time ?? TimeProvider.System).GetUtcNow().ToUnixTimeMilliseconds()}_{RandomBase36()}";

    /// <summary>
    /// Legacy paired signal path from a target path —
    /// <c>ffmpeg/txs/Request.request.json</c> becomes <c>ffmpeg/txs/{id}.Request.request.update.json</c>.
    /// The basename keeps the last path segment only and converts <c>X.json</c> to <c>X.{action}.json</c>; the id
    /// itself never contains <c>/</c> or <c>.</c> in the name segment.
    /// </summary>
    public static string SignalPath(string targetPath, string action = "update", TimeProvider? time = null)
    {
        int slash = targetPath.LastIndexOf('/');
        string prefix = slash >= 0 ? targetPath[..slash] : "";
        string basename = slash >= 0 ? targetPath[(slash + 1)..] : targetPath;
        // The comparison is ordinal, so ".JSON" or a basename without ".json" is kept unchanged,
        // apart from the id prefix.
        if (basename.EndsWith(".json", StringComparison.Ordinal))
            basename = basename[..^".json".Length] + "." + action + ".json";

        // For example, "a/b/X.json" with "update" gives prefix "a/b" and basename "X.update.json",
        // so the result is "a/b/{id}.X.update.json". A path without a slash gives
        // "{id}.X.update.json".
        string name = $"{SignalId(time)}.{basename}";
        return prefix.Length == 0 ? name : prefix + "/" + name;
    }

    /// <summary>JSON for a signal: the given object cloned with <c>chainId</c> = a generated id injected.</summary>
    public static string JsonString(JsonObject? payload, TimeProvider? time = null)
    {
        // The payload is cloned so the caller's object is never modified. A null payload yields an
        // object holding only chainId.
        JsonObject signal = payload is null ? new JsonObject() : (JsonObject)payload.DeepClone();
        // This overwrites any chainId already in the payload.
        signal["chainId"] = SignalId(time);
        return signal.ToJsonString(GarvoraJson.Options);
    }
}
