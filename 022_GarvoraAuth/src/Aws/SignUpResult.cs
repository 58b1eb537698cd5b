namespace Garvora.Auth.Aws;

/// <summary>A server-asked sign-up challenge: the session to answer it with and the
/// username it belongs to.</summary>
public sealed record CustomChallenge(string Session, string Username);

/// <summary>The outcome of a sign-up call: the new user's <c>UserSub</c>, and whether the
/// pool confirmed the user right away.</summary>
public sealed record SignUpResult(string UserSub, bool Confirmed);
