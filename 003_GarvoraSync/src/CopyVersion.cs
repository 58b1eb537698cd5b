using System.Security.Cryptography;
using System.Text;

namespace Garvora.Sync;

// The canon version token: its native `_rev` when it carries one, else a content hash — only compared for equality, never parsed or ordered.
public static class CopyVersion
{
    public static string? Of(string body)
    {
        // A body that is not a JSON object has no _rev, so it falls back to the hash.
        var revision = CopyJson.Content(CopyJson.Object(body)?["_rev"]);
        if (!string.IsNullOrEmpty(revision)) return "rev:" + revision;
        // The hash runs over the raw text, so the same content with different whitespace gives a
        // different token.
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(body)));
        return "sha256:" + hash;
    }
}
