namespace Garvora.Sync;

/// <summary>
/// v1 握手结果：成功时返回可送数据的 <see cref="LanSecureLink"/>,失败时返回失败码。
/// </summary>
public abstract record LanHandshakeResult
{
    /// <summary>
    /// The private constructor means only the nested Ok and Failed records can derive, so the two
    /// switches below cover every case.
    /// </summary>
    private LanHandshakeResult() { }

    /// <summary>成功。<see cref="Link"/> 是 v1 安全链。</summary>
    public sealed record Ok(LanSecureLink Link) : LanHandshakeResult;

    /// <summary>失败,附失败码。</summary>
    public sealed record Failed(string Code) : LanHandshakeResult;

    /// <summary>v1 成功时的安全链。失败为 null。</summary>
    public LanSecureLink? SecureLink
        => this switch
        {
            Ok ok => ok.Link,
            _ => null,
        };

    /// <summary>失败码。成功为 null。</summary>
    public string? FailCode
        => this switch
        {
            Failed F => F.Code,
            _ => null,
        };
}
