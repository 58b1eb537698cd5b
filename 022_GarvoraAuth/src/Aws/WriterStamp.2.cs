using System.Text.RegularExpressions;
using Garvora.Core.Storage;

namespace Garvora.Auth.Aws;

/// <summary>
/// Writer identity carried by writes to a `data.*` bucket's per-owner prefix.
/// </summary>
/// <param name="Metadata">The x-amz-meta-* header values, keyed without the prefix.</param>
/// <param name="ActorTag">
/// The writer-actor tag value, or null — S3Client folds it into the x-amz-tagging header until a
/// policy denial turns actor tagging off for that client.
/// </param>
public sealed record WriterStamp(IReadOnlyDictionary<string, string> Metadata, string? ActorTag);

/// <summary>Pure stamp rules.</summary>
public static partial class WriterStampRules
{
    public const string TagKey = "writer-actor";
    public const string MetaPrefix = "x-amz-meta-";
    /// <summary>
    /// Writer names longer than this are cut before URI encoding, so the encoded header can still
    /// be longer.
    /// </summary>
    private const int NameLimit = 120;

    /// <summary>Signal request keys.</summary>
    [GeneratedRegex(@"\.(signal|update|create|delete|aifill|bankstmt|catimport|check-domain|codes|enhance|export-request|generate-video|gfimport|invdoc|invimport|menu-event|menuphotos|storeimport|notify)\.json$")]
    private static partial Regex SignalKey();

    /// <summary>Signal vs. admin from the key.</summary>
    public static string ViaForKey(string key) =>
        SignalKey().IsMatch(key) ? "signal" : "admin";

    /// <summary>Stamp only a data.* bucket's users/ prefix (fail closed).</summary>
    public static bool Stampable(string bucket, string key) =>
        bucket.StartsWith("data.", StringComparison.Ordinal) &&
        key.TrimStart('/').StartsWith("users/", StringComparison.Ordinal);

    /// <summary>
    /// Printable ASCII passes unchanged; anything else is URI-encoded so the value is valid in an
    /// HTTP header.
    /// </summary>
    private static string Ascii(string v) => v.All(c => c >= ' ' && c <= '~') ? v : S3RequestSigner.UriEncode(v, true);

    /// <summary>
    /// Build the stamp. The role defaults to owner, or to waiter for staff. Broker-backed writes
    /// carry the canonical sub as the actor tag; staff writes carry none; other writes carry the
    /// caller's raw sub.
    /// </summary>
    public static WriterStamp? Stamp(
        string bucket, string key,
        string canonicalSub, string? rawSub,
        string? name, string? role, bool isStaff, bool brokerCredentials)
    {
        // Writes outside a data.* bucket's users/ prefix carry no stamp at all.
        if (!Stampable(bucket, key)) return null;
        var sub = canonicalSub?.Trim() ?? "";
        // With no canonical sub there is no stamp, even when a raw sub is present.
        if (sub.Length == 0) return null;
        var meta = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["writer-sub"] = Ascii(sub),
            ["writer-role"] = Ascii((role?.Trim().Length > 0) ? role! : (isStaff ? "waiter" : "owner")),
            // writer-via: signal keys are machine activity, other keys are admin writes.
            ["writer-via"] = ViaForKey(key),
        };
        var trimmed = name?.Trim();
        if (!string.IsNullOrEmpty(trimmed))
            meta["writer-name"] = S3RequestSigner.UriEncode(trimmed!.Length > NameLimit ? trimmed[..NameLimit] : trimmed, true);
        // Broker credentials win over the staff flag, so staff on broker credentials are tagged
        // with the canonical sub.
        string? actorRaw = brokerCredentials ? sub
            : isStaff ? null
            : (string.IsNullOrWhiteSpace(rawSub) ? null : rawSub!.Trim());
        return new WriterStamp(meta, actorRaw);
    }
}
