namespace Garvora.Pos.Data;

/// <summary>
/// Optional payload recording why this device entered
/// "register-hidden" mode; this is just the reason text with who and
/// when.
/// </summary>
public sealed record PosRegisterMark(
    string? Id = null,
    string? At = null,
    string? ByName = null,
    string? Reason = null);
