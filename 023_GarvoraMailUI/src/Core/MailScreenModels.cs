using System.Text.Json;

namespace Garvora.Mail.UI.Core;

/// <summary>What the host hands the mail screen: where it keeps its prefs, what to open first,
/// and the callbacks that leave the screen.</summary>
public sealed record MailScreenOptions
{
    /// <summary>The host's data folder for prefs and the body viewer's profile; "" keeps nothing.</summary>
    public string DataDirectory { get; init; } = "";
    /// <summary>A message to open once its mailbox is loaded (a notification or deep link).</summary>
    public string? MessageId { get; init; }
    public string? MailboxId { get; init; }
    public bool IsAccountOwner { get; init; }
    public Action? Close { get; init; }
    public Action<string>? OpenExternal { get; init; }
    public Action? OpenSettings { get; init; }
    /// <summary>The web client's address for (mailbox, message, section), or null when there is none.</summary>
    public Func<string, string?, string?, string?>? WebUrl { get; init; }
}

/// <summary>The pane choices remembered per device.</summary>
public sealed record MailPanePrefs
{
    public double ListWidth { get; init; } = 400;
    public bool NavExpanded { get; init; } = true;
    public bool Dense { get; init; }

    /// <summary>The stored prefs; unreadable text gives the defaults.</summary>
    public static MailPanePrefs Parse(string json)
    {
        try { return JsonSerializer.Deserialize<MailPanePrefs>(json) ?? new(); }
        catch (JsonException) { return new(); }
    }

    public string Serialize() => JsonSerializer.Serialize(this);
}

/// <summary>How the screen lays out at one width.</summary>
public sealed record MailLayoutPlan(
    MailWidthClass Class,
    MailNavMode Nav,
    bool SinglePane,
    bool ShowList,
    bool ShowDetail,
    bool ShowSplitter,
    double NavWidth,
    double ListWidth,
    bool DenseRows,
    bool ThirdLine);

/// <summary>The width rules: one pane below 600 px, a rail up to 900 px, columns above.</summary>
public static class MailLayout
{
    public static MailWidthClass ClassOf(double width) =>
        width < 600 ? MailWidthClass.Compact : width < 900 ? MailWidthClass.Medium : MailWidthClass.Wide;

    public static MailLayoutPlan For(double width, MailPanePrefs prefs, bool detailOpen)
    {
        var cls = ClassOf(width);
        var single = cls == MailWidthClass.Compact;
        var nav = single ? MailNavMode.Picker : cls == MailWidthClass.Wide && prefs.NavExpanded ? MailNavMode.Column : MailNavMode.Rail;
        return new MailLayoutPlan(
            cls, nav, single,
            ShowList: !single || !detailOpen,
            ShowDetail: !single || detailOpen,
            ShowSplitter: !single,
            NavWidth: nav switch { MailNavMode.Column => 220, MailNavMode.Rail => 56, _ => 0 },
            ListWidth: single ? width : ClampListWidth(width, prefs.ListWidth),
            DenseRows: prefs.Dense,
            ThirdLine: cls == MailWidthClass.Wide && !prefs.Dense);
    }

    /// <summary>The list width kept within its bounds: 360–480 on a wide window, 340–420 otherwise.</summary>
    public static double ClampListWidth(double totalWidth, double width) =>
        ClassOf(totalWidth) == MailWidthClass.Wide ? Math.Clamp(width, 360, 480) : Math.Clamp(width, 340, 420);
}

/// <summary>The keyboard shortcuts: plain keys while the list or reader has focus, chords anywhere.</summary>
public static class MailKeymap
{
    /// <summary>The chords the shortcuts sheet lists, in its order.</summary>
    public static readonly IReadOnlyList<(string Chord, MailCommand Command)> Help =
    [
        ("J / ↓", MailCommand.Next), ("K / ↑", MailCommand.Previous), ("Enter", MailCommand.Open),
        ("Esc", MailCommand.Back), ("R", MailCommand.Reply), ("A", MailCommand.ReplyAll), ("F", MailCommand.Forward),
        ("Del", MailCommand.Delete), ("C / Ctrl+N", MailCommand.Compose), ("F5", MailCommand.Refresh),
        ("/ / Ctrl+F", MailCommand.Search), ("U", MailCommand.ToggleUnread), ("Ctrl+Enter", MailCommand.Send),
        ("?", MailCommand.Shortcuts),
    ];

    public static MailCommand Resolve(MailKeyStroke key, MailKeyContext context)
    {
        var k = key.Key.ToLowerInvariant();
        if (k is "escape") return MailCommand.Back;
        if (k is "f5") return MailCommand.Refresh;
        if (key.Ctrl)
            return (k, key.Shift) switch
            {
                ("enter" or "return", _) when context.ComposeOpen => MailCommand.Send,
                ("n", false) => MailCommand.Compose,
                ("f", false) => MailCommand.Search,
                ("r", false) => MailCommand.Reply,
                ("r", true) => MailCommand.ReplyAll,
                _ => MailCommand.None,
            };
        // Plain keys belong to the field being typed in.
        if (context.InTextInput || key.Alt) return MailCommand.None;
        return k switch
        {
            "j" or "down" => MailCommand.Next,
            "k" or "up" => MailCommand.Previous,
            "enter" or "return" => MailCommand.Open,
            "r" => MailCommand.Reply,
            "a" => MailCommand.ReplyAll,
            "f" => MailCommand.Forward,
            "delete" => MailCommand.Delete,
            "c" => MailCommand.Compose,
            "u" => MailCommand.ToggleUnread,
            "oem2" or "oemquestion" when key.Shift => MailCommand.Shortcuts,
            "oem2" or "oemquestion" or "divide" => MailCommand.Search,
            _ => MailCommand.None,
        };
    }
}
