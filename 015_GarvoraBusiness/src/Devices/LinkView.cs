/*
 * Models the pairing screen as a closed set of states: loading, showing a code with its QR and
 * rotation time, done, paused or failed.
 */
using System.Security.Cryptography;

namespace Garvora.Business.Devices;

/// <summary>Link display state.</summary>
public abstract record LinkView
{
    public sealed record Loading : LinkView;

    public sealed record Showing(string Code, string QrUrl, DateTimeOffset RotateAt) : LinkView;

    public sealed record Done(string Code, LinkStatus Status, string? UsedAt) : LinkView;

    public sealed record Paused : LinkView;

    public sealed record Failed(ConnectError Error) : LinkView;
}
