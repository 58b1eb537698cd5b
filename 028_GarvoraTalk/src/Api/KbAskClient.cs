/*
 * Models a knowledge-base ask exchange: an outgoing voice clip sent as base64 under either an OGG
 * or a WAV field, the reply with its sources and optional speech fields, collection references, an
 * error body, and an exception carrying a status and error code. The reply works out the text to
 * show and the text to speak from its optional fields, falling back to Answer and to a shortened
 * plain-text form of it.
 */
using System.Text.RegularExpressions;

namespace Garvora.Talk.Api;

// Stemme i: WAV eller OGG sendes base64-kodet; serveren dekoder.
public sealed record KbAskAudio
{
    public string? WavB64 { get; init; }
    public string? OggB64 { get; init; }

    /// <summary>
    /// Exactly one of the two fields is set, and any clip without the OggS header, an empty one
    /// included, is sent as WAV.
    /// </summary>
    public static KbAskAudio FromClip(byte[] clip)
    {
        var b64 = Convert.ToBase64String(clip);
        return IsOgg(clip)
            ? new KbAskAudio { OggB64 = b64 }
            : new KbAskAudio { WavB64 = b64 };
    }

    // "OggS"-signaturen i de første fire bytes.
    public static bool IsOgg(ReadOnlySpan<byte> clip)
        => clip.Length >= 4 && clip[0] == (byte)'O' && clip[1] == (byte)'g'
           && clip[2] == (byte)'g' && clip[3] == (byte)'S';
}

public sealed record KbAskSource
{
    public string DocId { get; init; } = "";
    public string FileName { get; init; } = "";
    public string ChunkId { get; init; } = "";
    public string? Section { get; init; }
    public string Snippet { get; init; } = "";
    public double? Score { get; init; }
}

public sealed partial record KbAskResponse
{
    public string Answer { get; init; } = "";
    public IReadOnlyList<KbAskSource> Sources { get; init; } = Array.Empty<KbAskSource>();
    public bool? Cached { get; init; }
    public string? AnsweredBy { get; init; }
    public string? ArticleId { get; init; }
    public string? ChatId { get; init; }
    public string? ChatTitle { get; init; }
    public string? AnswerStyle { get; init; }
    public bool? Found { get; init; }
    public string? Lang { get; init; }
    public string? Spoken { get; init; }
    public string? Full { get; init; }
    public string? TtsMp3B64 { get; init; }
    public string? TtsMime { get; init; }
    public string? TtsVoice { get; init; }
    public string? TtsError { get; init; }
    public string? Heard { get; init; }
    public string? SttEngine { get; init; }

    /// <summary>
    /// Blank or whitespace-only Full counts as absent, so Answer is shown instead.
    /// </summary>
    public string DisplayText => !string.IsNullOrWhiteSpace(Full) ? Full : Answer;

    /// <summary>
    /// Without a non-blank Spoken, speech uses the shown text with reference marks and markup
    /// removed.
    /// </summary>
    public string SpeakText => !string.IsNullOrWhiteSpace(Spoken) ? Spoken : PlainHead(DisplayText);

    private static string PlainHead(string s)
    {
        // Removes numeric references like [2] first, then markup characters, then collapses
        // whitespace runs and trims; for example "See **A** [2]\n\nok" becomes "See A ok".
        var plain = Spaces().Replace(Markup().Replace(Refs().Replace(s, ""), ""), " ").Trim();
        // Capped at 220 characters, which may cut a word in half.
        return plain.Length > 220 ? plain.Substring(0, 220) : plain;
    }

    [GeneratedRegex(@"\[[0-9]+]")]
    private static partial Regex Refs();

    [GeneratedRegex("[*_#`>|]")]
    private static partial Regex Markup();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
}

public sealed record KbCollectionRef
{
    public KbCollectionRef()
    {
    }

    public KbCollectionRef(string id, string name = "")
    {
        Id = id;
        Name = name;
    }

    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
}

internal sealed record KbCollectionsListResponse
{
    public IReadOnlyList<KbCollectionRef> Collections { get; init; } = Array.Empty<KbCollectionRef>();
}

internal sealed record KbErrorBody
{
    public string? Error { get; init; }
    public string? Message { get; init; }
}

public sealed class KbAskException : Exception
{
    /// <summary>
    /// Status and Error have no setters; the constructor sets them.
    /// </summary>
    public int Status { get; }
    public string Error { get; }

    /// <summary>The server's own message, when it sent one, is the exception's message.</summary>
    public KbAskException(int status, string error, string? message = null, Exception? inner = null)
        : base(message ?? error, inner)
    {
        Status = status;
        Error = error;
    }
}
