namespace Garvora.Auth.Aws;

/// <summary>
/// State of an in-progress custom (passwordless OTP / magic-link) challenge.
/// The first <c>SignIn</c> (<c>USER_NAME</c>) starts it; <see cref="CognitoIdpClient.AnswerCustomChallengeAsync"/>
/// answers it and returns tokens. Immutable + value equality.
/// </summary>
public sealed record CustomChallenge(string Session, string Username);
