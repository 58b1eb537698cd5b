/*
 * Holds standard DNS resource record type numbers as ushort constants; 255 is the ANY query type.
 */
namespace Garvora.Sync;

/// <summary>DNS record type numbers.</summary>
public static class DnsType
{
    public const ushort A = 1;
    public const ushort Ptr = 12;
    public const ushort Txt = 16;
    public const ushort Aaaa = 28;
    public const ushort Srv = 33;
    public const ushort Nsec = 47;
    public const ushort Any = 255;
}
