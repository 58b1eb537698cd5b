using System.Security.Cryptography;
using System.Text;

namespace Garvora.Pos.Display;

/// <summary>The customer screen's media cache names: one file key per media URL.</summary>
public static class CustomerScreenImageCache
{
    /// <summary>The cache key of <paramref name="url"/>: the first 32 hex digits of its SHA-256.</summary>
    public static string KeyOf(string url) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(url)))[..32];
}
