namespace Garvora.Sync;

/// <summary>DNS wire numbers (RFC 1035, RFC 3596, RFC 2782) the mDNS records use.</summary>
public static class DnsWire
{
    public const ushort ClassIn = 1;
    public const ushort TypeA = DnsType.A;
    public const ushort TypePtr = DnsType.Ptr;
    public const ushort TypeTxt = DnsType.Txt;
    public const ushort TypeAaaa = DnsType.Aaaa;
    public const ushort TypeSrv = DnsType.Srv;
}
