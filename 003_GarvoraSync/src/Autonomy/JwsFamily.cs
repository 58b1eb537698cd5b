namespace Garvora.Sync.Autonomy;

/// <summary>
/// Three JWS families, Cloud, Device and Delegated, with values 0 to 2.
/// </summary>
public enum JwsFamily { Cloud, Device, Delegated }
