namespace Garvora.Core.Models;

/// <summary>
/// The signed-in staff member as the order screens sign their writes: stable login, display name and role.
/// <see cref="IsPersonName"/> is false when the name is only a placeholder or the e-mail's local part.
/// </summary>
public sealed record StaffIdentity(string Sub, string Name, string Role)
{
    public bool IsPersonName { get; init; }
}
