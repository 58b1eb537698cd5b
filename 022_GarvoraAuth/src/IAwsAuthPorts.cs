/*
 * Ports for saving or clearing a sticky brand circuit, plus MFA step results.
 */
using Garvora.Core.Config;

namespace Garvora.Auth;

public interface IStickyStore
{
    void Save(BrandCircuit circuit, string brandDomain);

    void Clear();
}

public enum MfaStepResult
{
    SignedIn,
    WrongCode,
    Expired,
    NoNetwork,
    Failed,
}
