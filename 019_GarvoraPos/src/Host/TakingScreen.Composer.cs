namespace Garvora.Pos.Host;

/// <summary>
/// Черновик заметки строки заказа: выбранные пресеты и свободный текст.
/// </summary>
public sealed partial record LineNoteDraft(IReadOnlySet<string> Selected, string Free)
{
    /// <summary>
    /// Собрать заметку: выбранные пресеты в порядке пресетов + свободная строка, запятая-пробел,
    /// жесткий кап <see cref="TakingScreen.LineNoteMax"/>.
    /// </summary>
    public string Compose(IReadOnlyList<string> presets)
    {
        // Order follows the presets list, not the order of tapping. Selected values missing from
        // presets are dropped.
        List<string> parts = [.. presets.Where(Selected.Contains)];
        string free = Free.Trim();
        // Blank free text adds no part, so no trailing ", " appears.
        if (free.Length > 0) parts.Add(free);
        string text = string.Join(", ", parts);
        // The text is cut at exactly LineNoteMax characters, which can split a word mid-way.
        return text.Length <= TakingScreen.LineNoteMax ? text : text[..TakingScreen.LineNoteMax];
    }
}
