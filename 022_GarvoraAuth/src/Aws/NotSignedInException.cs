namespace Garvora.Auth.Aws;

/// <summary>No signed-in session (no id token or no <c>sub</c>) to resolve storage credentials for.</summary>
public sealed class NotSignedInException() : Exception("Not signed in");
