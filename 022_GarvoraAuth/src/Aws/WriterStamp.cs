/*
 * Decides which writes carry writer identity and builds it: for keys under users/ in buckets whose
 * name starts with data., Stamp returns metadata (sub, role, via, optional name) and an optional
 * actor value. S3Client sends the metadata as x-amz-meta-* headers and the actor value as the
 * writer-actor tag.
 */
using System.Text.RegularExpressions;
using Garvora.Core.Config;
using Garvora.Core.Storage;

#pragma warning disable SYSLIB1045
namespace Garvora.Auth.Aws;

public sealed record WriterStamp(IReadOnlyDictionary<string, string> Metadata, string? ActorTag);

public static partial class WriterStampRules
{
    public const string TagKey = "writer-actor";
    public const string MetaPrefix = "x-amz-meta-";
    private const int NameLimit = 120;

    [GeneratedRegex(@"\.(signal|update|create|delete|aifill|bankstmt|catimport|check-domain|codes|enhance|export-request|generate-video|gfimport|invdoc|invimport|menu-event|menuphotos|storeimport|notify)\.json$")]
    private static partial Regex SignalKey();

    /// <summary>
    /// For example users/a/b.update.json gives signal, while users/a/b.json gives admin.
    /// </summary>
    public static string ViaForKey(string key) => SignalKey().IsMatch(key) ? "signal" : "admin";

    public static bool Stampable(string bucket, string key) => bucket.StartsWith("data.", StringComparison.Ordinal) && key.TrimStart('/').StartsWith("users/", StringComparison.Ordinal);

    /// <summary>
    /// Values made only of printable ASCII (space to ~) pass unchanged; any other character gets
    /// the whole value URI-encoded.
    /// </summary>
    private static string Ascii(string v) => v.All(static c => c is >= ' ' and <= '~') ? v : S3RequestSigner.UriEncode(v, true);

    public static WriterStamp? Stamp(string bucket, string key, string? canonicalSub, string? rawSub, string? name, string? role, bool isStaff, bool brokerCredentials)
    {
        if (!Stampable(bucket, key)) return null;
        var canonical = canonicalSub?.Trim() ?? "";
        if (canonical.Length == 0) return null;
        // A blank role falls back to waiter for staff and owner otherwise.
        var meta = new Dictionary<string, string>(StringComparer.Ordinal) { ["writer-sub"] = Ascii(canonical), ["writer-role"] = Ascii(string.IsNullOrWhiteSpace(role) ? (isStaff ? "waiter" : "owner") : role!), ["writer-via"] = ViaForKey(key) };
        var n = name?.Trim();
        // The name is always URI-encoded, after trimming and cutting to 120 characters.
        if (!string.IsNullOrEmpty(n)) meta["writer-name"] = S3RequestSigner.UriEncode(n!.Length > NameLimit ? n[..NameLimit] : n, true);
        // Broker credentials use the canonical sub as actor; otherwise staff get no actor, and
        // owners get the trimmed raw sub when present.
        var actorRaw = brokerCredentials ? canonical : (isStaff ? null : (string.IsNullOrWhiteSpace(rawSub) ? null : rawSub!.Trim()));
        return new WriterStamp(meta, actorRaw);
    }
}
#pragma warning restore SYSLIB1045
