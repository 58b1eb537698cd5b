using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;

namespace Garvora.Sync.Autonomy;

/// <summary>
/// The station read-side autonomy wire documents and readiness (the Autonomy spec §17).
/// </summary>
public sealed record AutonomyCaps(
    IReadOnlyList<string> Protocols, IReadOnlyList<string> Capabilities,
    IReadOnlyList<string> Routes, IReadOnlyList<long> PolicyVersions)
{
    /// <summary>What the current read-side must satisfy (pos-autonomy v2).</summary>
    public static readonly AutonomyCaps Required = new(
        new[] { "pos-autonomy-v2" },
        new[] { "durable-ledger-v2", "pop-v2", "revocations-v1", "staff-delegation-v1" },
        Array.Empty<string>(), Array.Empty<long>());

    /// <summary>Which required sets the offered ones do not satisfy — $required ⊄ $offered per dimension,
    /// the whole list sorted in UTF-8 byte order.</summary>
    public static (bool Ready, IReadOnlyList<string> Missing) Readiness(AutonomyCaps offered, AutonomyCaps required)
    {
        // The prefix names the dimension, so equal values in different dimensions stay distinct.
        // For example, route:x and capability:x are both reported.
        var missing = new List<string>();
        // Membership is checked per dimension with a linear Contains. Duplicates in the required
        // set are reported once per occurrence, and an empty required set adds nothing.
        foreach (var e in required.Protocols) if (!offered.Protocols.Contains(e)) missing.Add("protocol:" + e);
        foreach (var e in required.Capabilities) if (!offered.Capabilities.Contains(e)) missing.Add("capability:" + e);
        foreach (var e in required.Routes) if (!offered.Routes.Contains(e)) missing.Add("route:" + e);
        foreach (var e in required.PolicyVersions) if (!offered.PolicyVersions.Contains(e)) missing.Add("policy:" + e);
        // Ordinal comparison of the UTF-8 bytes gives the same order on every culture and
        // platform, so the list stays stable across runs. For example "capability:pop-v2" sorts
        // before "policy:3", and "protocol:x" sorts before "route:x".
        missing.Sort((a, b) => Encoding.UTF8.GetBytes(a).AsSpan().SequenceCompareTo(Encoding.UTF8.GetBytes(b)));
        // Ready is true exactly when no required entry is missing. An empty required set is
        // therefore always ready, whatever is offered.
        return (missing.Count == 0, missing);
    }
}

/// <summary>The station's presented capability INFORMATION (room-spec §3): platform + version. Informational
/// only — the security gates stay capability-based. The station is a GUI application, so its own assembly's
/// informational version is its version; tooling assemblies (the CLI) pass theirs.</summary>
public static class StationClientInfo
{
    /// <summary><c>windows</c> | <c>linux</c> on a supported OS; <c>null</c> elsewhere (the field omitted).</summary>
    public static string? Platform =>
        OperatingSystem.IsWindows() ? "windows" :
        OperatingSystem.IsLinux() ? "linux" : null;

    /// <summary>The assembly's informational (SemVer) version — <c>+metadata</c> dropped;
    /// falls back to the numeric 3-component version; <c>null</c> when unavailable (the field omitted).</summary>
    public static string? Version(System.Reflection.Assembly? entry = null)
    {
        entry ??= System.Reflection.Assembly.GetEntryAssembly();
        // GetEntryAssembly can return null, for example when called from unmanaged code. The field
        // is then omitted rather than guessed.
        if (entry == null) return null;
        var info = entry.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            // Build metadata after the first '+' is dropped, so "1.4.0-rc.1+abc123" is reported as
            // "1.4.0-rc.1".
            var plus = info.IndexOf('+');
            return (plus < 0 ? info : info[..plus]).Trim();
        }
        return entry.GetName().Version?.ToString(3);
    }

    /// <summary>The presented-capability object, or <c>null</c> when either component is unavailable.</summary>
    public static JsonObject? Json(string? platform, string? version) =>
        !string.IsNullOrWhiteSpace(platform) && !string.IsNullOrWhiteSpace(version)
            ? new JsonObject { ["platform"] = platform, ["version"] = version.Trim(), ["autonomyMaxDays"] = 365L }
            : null;

    /// <summary>This process's presented capability (entry assembly version + OS).</summary>
    public static JsonObject? Current() => Json(Platform, Version());
}

/// <summary>POST /v1/stations/register/challenge's 200 body.</summary>
public sealed record StationRegisterChallenge(string Challenge, long Exp, string OwnerId, string Brand);

/// <summary>GET /v1/stations/docs's 200 body (the spec §7.2.2 station pull).</summary>
public sealed record StationDocs(string Certificate, string Trust, IReadOnlyList<string> Revocations,
    long RevocationsVersion, long DeviceEpoch, string Role, StationKitchenDocs? Kitchen = null);

/// <summary>The Kitchen roster's per-peer keys — present iff the enrolment is a Chef's (spec §8.3/§8.4).</summary>
public sealed record StationKitchenDocs(string Roster, IReadOnlyDictionary<string, string> Pins);

/// <summary>A Cloud error response surfaced to the caller (status + the body's error code).</summary>
public sealed class StationCloudException(int status, string code, string message = "station cloud error")
    : Exception($"{message} (HTTP {status} {code})")
{
    /// <summary>
    /// Status and Code are kept as separate properties so callers can branch on them without
    /// parsing the message text.
    /// </summary>
    public int Status { get; } = status;
    public string Code { get; } = code;
}
