using System.Text.Json.Nodes;

namespace Garvora.Pos.Data
{
    // Een gemarkeerd register: door wie, wanneer, waarom. Verschijnt in twee rollen:
    // als `entry.lock` (het huidige slot) en als `entry.retired`.
    public sealed record PosRegisterMark(string? Id = null, string? At = null, string? ByName = null, string? Reason = null);
}
