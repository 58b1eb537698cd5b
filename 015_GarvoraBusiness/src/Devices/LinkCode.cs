namespace Garvora.Business.Devices;

/// <summary>
/// A device's own rotating link — the admin's Terminals card draws it and pairing scans it back.
/// This type is just what it decodes to, kept in Core so drawing and scanning can never disagree
/// on what it says.
/// </summary>
public sealed record LinkCode(string Code, DateTimeOffset ExpiresAt, int RotateSec);
