/*
 * Holds an immutable snapshot of update state: channel, whether checks are on, current version and
 * stage, plus optional check, offer, install and brand details.
 */
using System.Text.Json;
using Garvora.Core.Config;

namespace Garvora.Core.Update;

/// <summary>
/// Every parameter after Stage defaults to null, so callers set only the fields they know.
/// </summary>
public sealed record UpdateReport(string Channel, bool Checks, string Current, string Stage, DateTimeOffset? LastCheckAt = null, string? Result = null, string? Available = null, string? Error = null, DateTimeOffset? OfferedAt = null, DateTimeOffset? LaterUntil = null, DateTimeOffset? WaitingSince = null, string? FailedVersion = null, string? LastInstall = null, DateTimeOffset? LastInstallAt = null, string? Brand = null, string? BrandFrom = null);
