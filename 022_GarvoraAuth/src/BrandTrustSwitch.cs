/*
 * Declares cache-scoping modes, a sticky circuit-and-domain store, and MFA step results.
 */
using Garvora.Core.Config;

namespace Garvora.Auth;

public enum CacheScoping { WipeOnSwitch, PerAccount }

public interface IStickyStore { void Save(BrandCircuit circuit, string brandDomain); void Clear(); }

public enum MfaStepResult { SignedIn, WrongCode, Expired, NoNetwork, Failed }
