using System.Text.Json.Nodes;

namespace Garvora.Print.Bridge;

/// <summary>
/// Closed set of outcomes: the private constructor means only the three nested records can derive,
/// so a switch over them is complete.
/// </summary>
public abstract record BridgeHttpReply
{
    private BridgeHttpReply() { }

    public sealed record Answered(int Status, string Body) : BridgeHttpReply;

    // Nothing of the request reached the bridge, so it is safe to fall back.
    public sealed record NotDelivered(string Reason, string? PresentedCert = null) : BridgeHttpReply;

    // Some of the request reached the bridge, so carrying on risks a second label.
    public sealed record Broken(string Reason) : BridgeHttpReply;
}
