using Garvora.Core.Models;

namespace Garvora.Auth.Login;

/// <summary>Outcome of redeeming an admin login code.</summary>
public abstract record QrLoginResult
{
    public sealed record Success(QrSession Session) : QrLoginResult;
    public sealed record PinRequired : QrLoginResult;
    public sealed record InvalidPin : QrLoginResult;
    public sealed record Expired : QrLoginResult;
    public sealed record NotFound : QrLoginResult;
    public sealed record NotConnected(string Code) : QrLoginResult;
    public sealed record Error(string Message) : QrLoginResult;

    /// <summary>True when the outcome is final and a retry should not follow.</summary>
    public bool IsTerminal =>
        this is Success or PinRequired or InvalidPin or Expired or NotConnected;
}
