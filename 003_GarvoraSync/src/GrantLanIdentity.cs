/*
 * Judges a LAN peer's signed grant, and this node's own grant, against this node's issuer, owner
 * id and location. Each of Check, ClaimsOf, MyClaims and IsBridge verifies the grant with
 * OfflineGrant.Verify and a single clock reading. Each then treats the grant as expired once now
 * reaches EffectiveExp. Check and ClaimsOf then apply Classify, which requires the grant's
 * installation id to equal the peer node id and its claims to cover the location. Classify also
 * keeps service (bridge) grants apart from user grants. The local grant and the key ring are read
 * through delegates on every call, so new values take effect without rebuilding the object.
 */
namespace Garvora.Sync;

/// <summary>基于签名凭证的 LAN 身份：本机凭证 Base64 + 验签钥环。免登录/未登录：myGrant 返 null。</summary>
public sealed class GrantLanIdentity(string ownerId, string locationId, string iss, Func<string?> myGrant, Func<IReadOnlyDictionary<string, byte[]>> keys, Func<long>? nowSeconds = null) : ILanIdentity
{
    // nowSeconds 可注入，测试用受控时钟；默认取当前 Unix 秒。
    private readonly string _locationId = locationId;
    private readonly string _iss = iss;
    private readonly Func<string?> _myGrant = myGrant;
    private readonly Func<IReadOnlyDictionary<string, byte[]>> _keys = keys;
    private readonly Func<long> _now = nowSeconds ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());

    public string OwnerId { get; } = ownerId;

    public string? Grant() => _myGrant();

    ///<summary>验对端凭证，返拒绝码（null=通过）。</summary>
    public string? Check(LanIdent peer)
    {
        string? g = peer.Grant;
        if (g is null)
        {
            return "no_grant"; // 未带凭证一律拒绝
        }
        // One clock reading serves both the verification and the expiry test, so the two cannot
        // disagree about the current time.
        long now = _now();
        OfflineGrant.VerifyResult res = OfflineGrant.Verify(g, _keys(), new OfflineGrant.Expect(_iss, OwnerId, null, null, now));
        if (res is OfflineGrant.VerifyResult.Rejected rejected)
        {
            return rejected.Code; // 验签失败：原样返回拒绝码
        }
        // 按含宽限的有效期判过期
        OfflineGrant.Claims c = ((OfflineGrant.VerifyResult.Valid)res).Claims;
        // The boundary is inclusive: now equal to the effective expiry already counts as expired.
        if (now >= OfflineGrant.EffectiveExp(c.Iat, c.Exp))
        {
            return "expired";
        }
        return Classify(c, peer.NodeId, peer.Surface, _locationId);
    }

    /// <summary>对端凭证通过验签、未过期且分类放行时返回其 claims，否则 null。</summary>
    public OfflineGrant.Claims? ClaimsOf(LanIdent peer)
    {
        // Follows the same steps as Check but returns claims instead of a code, and null for every
        // rejection reason.
        string? g = peer.Grant;
        if (g is null)
        {
            return null;
        }
        long now = _now();
        if (OfflineGrant.Verify(g, _keys(), new OfflineGrant.Expect(_iss, OwnerId, null, null, now)) is not OfflineGrant.VerifyResult.Valid v)
        {
            return null;
        }
        OfflineGrant.Claims c = v.Claims;
        // 与 Check() 保持同一过期边界
        if (now >= OfflineGrant.EffectiveExp(c.Iat, c.Exp))
        {
            return null;
        }
        return Classify(c, peer.NodeId, peer.Surface, _locationId) is null ? c : null;
    }

    /// <summary>本机当前凭证的 claims；没有凭证、验签失败或已过期时为 null。</summary>
    public OfflineGrant.Claims? MyClaims()
    {
        // Only verification and expiry are checked here; Classify is not applied to the local
        // grant.
        string? g = _myGrant();
        if (g is null)
        {
            return null;
        }
        long now = _now();
        if (OfflineGrant.Verify(g, _keys(), new OfflineGrant.Expect(_iss, OwnerId, null, null, now)) is not OfflineGrant.VerifyResult.Valid v)
        {
            return null;
        }
        return now < OfflineGrant.EffectiveExp(v.Claims.Iat, v.Claims.Exp) ? v.Claims : null;
    }

    /// <summary>claim 授权分类：安装绑定 + 位置范围 + 服务/用户区分。</summary>
    public static string? Classify(OfflineGrant.Claims claims, string nodeId, string peerSurface, string locationId)
    {
        // An empty installation id is refused even when nodeId is also empty.
        if (claims.InstallationId.Length == 0 || claims.InstallationId != nodeId)
        {
            return "wrong_installation"; // 不接受丢掉该绑定的 claim
        }
        if (!claims.CoversLocation(locationId))
        {
            return "out_of_scope";
        }

        // 服务主体 claim 只能配 bridge 通道
        if (IsServiceGrant(claims, nodeId))
        {
            if (peerSurface != "bridge")
            {
                return "bad_claims";
            }
            return null;
        }

        // A grant that fails the strict, case-sensitive shape in IsServiceGrant but carries any
        // trimmed, case-insensitive marker is refused. For example, Sub "Bridge:x" fails the shape
        // test but matches the marker.
        if (HasServiceMarker(claims))
        {
            return "bad_claims"; // 带服务标记却不成形的 claim
        }

        return null; // 普通用户 claim
    }

    /// <summary>任一字段带服务标记。</summary>
    private static bool HasServiceMarker(OfflineGrant.Claims c) =>
        c.Sub.Trim().StartsWith("bridge:", StringComparison.OrdinalIgnoreCase) ||
        c.InstallationId.Trim().StartsWith("br-", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(c.Surface.Trim(), "bridge", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(c.RoleId.Trim(), "bridge", StringComparison.OrdinalIgnoreCase);

    /// <summary>对端是否为走 bridge 通道、持有效服务主体凭证且覆盖本位置的服务节点。</summary>
    public bool IsBridge(LanIdent peer)
    {
        // Requires the surface to be exactly "bridge". The installation binding holds through
        // IsServiceGrant, which demands that nodeId equal InstallationId.
        if (peer.Surface != "bridge" || peer.Grant is not { } g)
        {
            return false;
        }
        long now = _now();
        return OfflineGrant.Verify(g, _keys(), new OfflineGrant.Expect(_iss, OwnerId, null, null, now)) is OfflineGrant.VerifyResult.Valid v &&
            now < OfflineGrant.EffectiveExp(v.Claims.Iat, v.Claims.Exp) && IsServiceGrant(v.Claims, peer.NodeId) && v.Claims.CoversLocation(_locationId);
    }

    /// <summary>服务主体 claim 的形状校验：sub = bridge:&lt;id&gt;，installation = br-&lt;id&gt;。</summary>
    internal static bool IsServiceGrant(OfflineGrant.Claims c, string nodeId)
    {
        // Example: Sub "bridge:k1" gives id "k1", which needs InstallationId "br-k1", peer nodeId
        // "br-k1", and Surface or RoleId exactly "bridge"; all comparisons are ordinal.
        if (!c.Sub.StartsWith("bridge:", StringComparison.Ordinal) || c.Sub.Length <= "bridge:".Length)
        {
            return false;
        }
        string id = c.Sub["bridge:".Length..];
        return c.InstallationId == "br-" + id && nodeId == c.InstallationId && (c.Surface == "bridge" || c.RoleId == "bridge");
    }
}
