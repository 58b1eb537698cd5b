/*
 * Exception that carries a string code, used both as its message and as Code.
 */
using System.Security.Cryptography;

namespace Garvora.Sync.Autonomy;

public sealed class AutonomyException(string code) : Exception(code)
{
    public string Code { get; } = code;

    internal static AutonomyException Of(string code) => new(code);
}
