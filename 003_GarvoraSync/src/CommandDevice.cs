namespace Garvora.Sync;

/// <summary>Device that originates the command.</summary>
public sealed record CommandDevice(string InstallationId, string Surface, string AppVersion);
