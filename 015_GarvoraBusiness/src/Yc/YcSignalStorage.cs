using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Orders;

namespace Garvora.Business.Yc;

/// <summary>
/// Fast-path over the bucket storage: a pending dish-state signal PUT to the data bucket
/// is applied to the in-memory YC state instead of being uploaded. Anything the applier
/// does not take falls through to the inner storage.
/// </summary>
public sealed partial class YcSignalStorage(Garvora.Core.Storage.IS3Storing inner, Func<bool> isYc, Func<string> dataBucket, Func<YcSignalApplier> applier)
    : Garvora.Core.Storage.IS3Storing
{
    // users/{login}/.pending/<signal>.<base>.<action>.json → (users/{login}/<base>.json, action)
    public static (string File, string Action)? ParseSignalKey(string key)
    {
        var m = SignalKeyRe().Match(key);
        return m.Success
            ? ($"{m.Groups["dir"].Value}/{m.Groups["base"].Value}.json", m.Groups["action"].Value)
            : null;
    }

    /// <summary>
    /// Signal names are ten or more digits, an underscore and five uppercase letters or digits. The
    /// base may hold dots, and the action is the last lowercase-only segment before .json.
    /// </summary>
    [GeneratedRegex(@"^(?<dir>users/[^/]+(?:/.+)?)/\d{10,}_[0-9A-Z]{5}\.(?<base>[^/]+)\.(?<action>[a-z]+)\.json$")]
    private static partial Regex SignalKeyRe();

    public async Task UploadTextAsync(string bucket, string key, string content, CancellationToken ct = default)
    {
        // The applier runs last. It only sees a YC-mode write to the data bucket (bucket compared
        // case-insensitively) whose key is a signal key and whose body is a JSON object.
        if (isYc() && string.Equals(bucket, dataBucket(), StringComparison.OrdinalIgnoreCase)
                   && ParseSignalKey(key) is { } sig
                   && Parse(content) is { } json
                   && await applier().ApplyAsync(sig.File, sig.Action, json, ct).ConfigureAwait(false))
            return; // committed in the YC state
        // Any other write, or one the applier returns false for, is uploaded as usual.
        await inner.UploadTextAsync(bucket, key, content, ct).ConfigureAwait(false);
    }

    private static JsonObject? Parse(string content)
    {
        // Valid JSON that is not an object, such as an array, also yields null.
        try { return JsonNode.Parse(content) as JsonObject; }
        catch (System.Text.Json.JsonException) { return null; }
    }

    // Reads pass straight through.
    public Task<string> DownloadTextAsync(string bucket, string key, CancellationToken ct = default)
        => inner.DownloadTextAsync(bucket, key, ct);

    public Task<string> GetPublicAsync(string url, CancellationToken ct = default) => inner.GetPublicAsync(url, ct);
    public string? PeekText(string bucket, string key) => inner.PeekText(bucket, key);
    public string? PeekPublic(string url) => inner.PeekPublic(url);
}
