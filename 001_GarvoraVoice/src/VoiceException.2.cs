namespace Garvora.Voice;

/// <summary>
/// Ошибка обращения к голосовой лямбде. <see cref="Code"/> — короткий код, по которому экран показывает нужный текст.
/// </summary>
public sealed class VoiceException(string code, Exception? inner = null) : Exception(code, inner)
{
    public const string NotSignedIn = "not_signed_in";
    public const string BadResponse = "bad_response";

    /// <summary>
    /// The code travels as the exception message, so Code and Message are always equal.
    /// </summary>
    public string Code => Message;

    /// <summary>
    /// For example, status 503 gives "backend_503".
    /// </summary>
    public static string Backend(int status) => $"backend_{status}";
}
