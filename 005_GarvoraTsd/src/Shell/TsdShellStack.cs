namespace Garvora.Tsd.Shell;

/// <summary>
/// Путь давления Back для ТСД. Экраны уходят вглубь, <c>Home</c>
/// очищает путь.
/// </summary>
public sealed class TsdShellStack
{
    private readonly List<TsdScreen> _entries = new();

    /// <summary>Пути снизу вверх (для теста/отладки).</summary>
    public IReadOnlyList<TsdScreen> Entries => _entries;

    /// <summary>Верх пути или <c>null</c> на Home.</summary>
    public TsdScreen? Top
        => _entries.Count > 0 ? _entries[^1] : null;

    /// <summary>
    /// Экран стал наружным. Home очищает путь; тот же экран — ничего.
    /// </summary>
    public TsdStackChange OnScreen(TsdScreen screen)
    {
        // Home never enters the path, so Top is null exactly when the user is at Home.
        if (screen is TsdScreen.Home)
        {
            // Clearing a path that is already empty reports None, so the caller can tell that
            // there was nothing to leave.
            var wasNonEmpty = _entries.Count > 0;
            _entries.Clear();
            return wasNonEmpty ? TsdStackChange.Home : TsdStackChange.None;
        }

        // Reopening the screen already on top adds no duplicate, so one Back press always moves to
        // a different screen.
        if (Equals(Top, screen))
            return TsdStackChange.None;

        _entries.Add(screen);
        return TsdStackChange.Push;
    }

    /// <summary>
    /// Снять один экран и вернуть тот, что остался наверху (или <c>null</c>).
    /// </summary>
    public TsdScreen? Pop()
    {
        // Pop on an empty path removes nothing and returns null, which Restore treats as Home.
        if (_entries.Count > 0)
            _entries.RemoveAt(_entries.Count - 1);
        return Top;
    }

    /// <summary>
    /// Развернуть запись пути в состояние оболочки.
    /// </summary>
    public static void Restore(TsdShellController shell, TsdScreen? screen)
    {
        // A screen type with no case below leaves the shell unchanged.
        switch (screen)
        {
            case null:
                shell.Home(); break;
            case TsdScreen.Operation op:
                shell.OpenOperation(op.Kind, op.SessionId); break;
            case TsdScreen.Panel p:
                shell.OpenPanel(p.Id); break;
            case TsdScreen.ScannerCheck:
                shell.OpenScannerCheck(); break;
        }
    }
}
