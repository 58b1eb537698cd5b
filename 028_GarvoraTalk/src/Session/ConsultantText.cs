using System.CodeDom.Compiler;
using System.Text.RegularExpressions;
using Garvora.Talk.Api;

namespace Garvora.Talk.Session;

/// <summary>Every string the consultant shows, before localization.</summary>
public sealed record TalkTexts
{
    /// <summary>English, used until the host supplies its own.</summary>
    public static readonly TalkTexts En = new();

    public string AllKnowledge { get; init; } = "All my knowledge";
    public string TapToAsk { get; init; } = "Tap the microphone and ask a question";
    public string Listening { get; init; } = "Listening…";
    public string Thinking { get; init; } = "Looking for the answer…";
    public string Speaking { get; init; } = "Answering";
    public string FollowUp { get; init; } = "Still listening — ask a follow-up";
    public string MicPermission { get; init; } =
        "Allow microphone access to ask by voice. You can also type.";
    public string UnlockToAsk { get; init; } = "Unlock the phone to ask the consultant.";

    public string ErrBudget { get; init; } = "Your AI balance is used up. Top it up to keep asking.";
    public string ErrSubscription { get; init; } = "The knowledge base subscription is not active.";
    public string ErrBusy { get; init; } = "Too many requests. Try again in a moment.";
    public string ErrServer { get; init; } = "The service is unavailable. Try again later.";
    public string ErrOffline { get; init; } = "No connection to the server.";
    public string ErrTimeout { get; init; } = "The answer is taking too long. Try again.";
    public string ErrLangUnsupported { get; init; } =
        "Voice questions in this language are not available yet. Please type your question.";
    public string ErrNoSpeech { get; init; } = "Didn't catch that. Tap the microphone and try again.";
    public string ErrStt { get; init; } = "Speech recognition failed. Try again or type your question.";
    public string ErrClient { get; init; } = "Something went wrong. Try again.";
    public string ErrSignedOut { get; init; } = "Sign in to Garvora Admin to use the consultant.";
}

/// <summary>
/// The pure part of the screen: given a state, what to show and whether to let the user
/// out. Platform-free, so every mode is checkable without rendering anything.
/// </summary>
public static partial class ConsultantText
{
    /// <summary>What the status line reads, and whether it is an error.</summary>
    public static (string Text, bool IsError) Status(TalkState state, TalkTexts s, string failMessage)
    {
        // Arms are tried in order. A non-blank partial transcript replaces the Listening text, and
        // any state not listed here, idle included, reads TapToAsk.
        return state switch
        {
            TalkState.Listening { Partial: var p }
                => (string.IsNullOrWhiteSpace(p) ? s.Listening : p, false),
            TalkState.ThinkingState => (s.Thinking, false),
            TalkState.Speaking => (s.Speaking, false),
            TalkState.FollowUp => (s.FollowUp, false),
            TalkState.Failed f => (FailText(f.Code, s, failMessage), true),
            _ => (s.TapToAsk, false),
        };
    }

    /// <summary>Out of budget is the one failure a retry will not fix —
    /// surface the way out instead of a retry that returns the same answer.</summary>
    public static bool ShowsTopUp(TalkState state) =>
        state is TalkState.Failed { Code: "budget" };

    /// <summary>The mic button stops the current listening or playback.</summary>
    public static bool MicStops(TalkState state) =>
        state is TalkState.Speaking or TalkState.Listening;

    /// <summary>While an answer is being produced, no further input is accepted.</summary>
    public static bool InputEnabled(TalkState state) => state is not TalkState.ThinkingState;

    /// <summary>One sentence per failure, in the user's language. The server's message is
    /// used for the subscription case only.</summary>
    public static string FailText(string code, TalkTexts s, string serverMessage) => code switch
    {
        "budget" => s.ErrBudget,
        "subscription" => string.IsNullOrWhiteSpace(serverMessage) ? s.ErrSubscription : serverMessage,
        "busy" => s.ErrBusy,
        "server" => s.ErrServer,
        "offline" => s.ErrOffline,
        "timeout" => s.ErrTimeout,
        "lang_unsupported" => s.ErrLangUnsupported,
        "no_speech" => s.ErrNoSpeech,
        "permission" => s.MicPermission,
        "stt" => s.ErrStt,
        "signed_out" => s.ErrSignedOut,
        "locked" => s.UnlockToAsk,
        _ => s.ErrClient,
    };

    /// <summary>What the scope chip reads: the collection's name, or "everything" for the
    /// own collection — which is what an unnamed chip ought to mean.</summary>
    public static string ScopeLabel(KbCollectionRef? c, TalkTexts s)
    {
        // Id "main" always reads AllKnowledge, even when it has a name. A null ref or a blank name
        // falls back the same way.
        if (c is not null && c.Id != "main" && !string.IsNullOrWhiteSpace(c.Name))
            return c.Name;
        return s.AllKnowledge;
    }

    /// <summary>Sources to show under an answer — each file once, in rank order.</summary>
    public static IReadOnlyList<string> SourceNames(ConsultTurn turn)
    {
        // Blank file names are dropped. Distinct compares with case-sensitive default equality and
        // keeps the first occurrence, so the top-ranked duplicate wins.
        var names = turn.Sources.Select(x => x.FileName).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
        return [.. names];
    }

    /// <summary>The domain answers in markdown. Platform speech reads "**", "#" and
    /// backticks out loud, so this host flattens before it speaks.</summary>
    public static string PlainText(string md)
    {
        // Bold matches within one line only, because "." stops at "\n". So "**Hi** there" becomes
        // "Hi there", but bold that spans a line break keeps its asterisks.
        var t = Bold().Replace(md, "$1");
        // Hashes are stripped only at the start of a line, with or without a following space, so
        // "#tag" in mid-line is read as written.
        t = Heading().Replace(t, "");
        // In multiline mode "^\s*" can also consume newlines. Blank lines before a bullet are
        // swallowed with its indent: "a\n\n- b" becomes "a• b".
        t = Bullet().Replace(t, "• ");
        t = Code().Replace(t, "$1");
        // Runs last to collapse three or more "\n" into one blank line. Only bare "\n" counts, so
        // "\r\n" runs are left as they are.
        t = Blank().Replace(t, "\n\n");
        return t.Trim();
    }

    /// <summary>The part of a locale the dictionaries answer to — languages, not regions.
    /// Obsolete and variant codes fold onto the one the dictionaries use.</summary>
    public static string LangKey(string locale)
    {
        // The invariant lowering keeps the result the same under any current culture.
        var s = locale.ToLowerInvariant();
        var cut = s.IndexOfAny(['-', '_']);
        if (cut >= 0) s = s[..cut];
        // Region and script are cut at the first separator first, so "iw-IL" gives "he" and
        // "nb_NO" gives "no". An empty locale returns empty.
        return s switch { "iw" => "he", "in" => "id", "nb" or "nn" => "no", "ge" => "ka", _ => s };
    }

    [GeneratedRegex(@"\*\*(.+?)\*\*")] private static partial Regex Bold();
    [GeneratedRegex(@"(?m)^#{1,6}\s*")] private static partial Regex Heading();
    [GeneratedRegex(@"(?m)^\s*[-*]\s+")] private static partial Regex Bullet();
    [GeneratedRegex(@"`([^`]*)`")] private static partial Regex Code();
    [GeneratedRegex(@"\n{3,}")] private static partial Regex Blank();
}
