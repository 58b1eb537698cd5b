/*
 * Defines the LAN transport's failure type, an IOException carrying a string code, and the
 * host-and-port pair that addresses a peer.
 */
using System.Net.Sockets;

namespace Garvora.Sync;

/// <summary>A LAN transport failure with a machine-readable code.</summary>
public sealed class LanException(string code, string? message, Exception? inner = null) : IOException(message, inner)
{
    /// <summary>
    /// Code is not limited to these constants; the constructor accepts any string.
    /// </summary>
    public const string Closed = "closed";
    public const string Unreachable = "unreachable";
    public const string FrameTooLarge = "frame_too_large";

    public string Code { get; } = code;
}

public sealed record LanEndpoint(string Host, int Port);
