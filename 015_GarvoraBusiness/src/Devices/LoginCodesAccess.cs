namespace Garvora.Business.Devices;

/// <summary>Who may see the login codes screen.</summary>
public enum LoginCodesAccess { Allowed, OwnerOnly, CodeSession }
