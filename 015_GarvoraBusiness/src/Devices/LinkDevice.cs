using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Garvora.Business.Devices;

/// <summary>The caller's device metadata captured by the server.</summary>
public sealed record LinkDevice(
    string Kind, string? App = null, string? Os = null,
    string? Model = null, string? Browser = null);

/// <summary>The GET status reply for a link code.</summary>
public sealed record LinkStatus(
    string State, string? UsedAt = null, LinkDevice? Device = null,
    string? Ip = null, string? Country = null, bool Revoked = false);
