namespace Garvora.Auth.Aws;

/// <summary>Result of a sign-up. <paramref name="Confirmed"/> true = account ready to sign in.</summary>
public sealed record SignUpResult(string UserSub, bool Confirmed);
