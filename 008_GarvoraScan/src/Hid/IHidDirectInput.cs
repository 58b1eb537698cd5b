namespace Garvora.Scan.Hid;

/// <summary>
/// A focused element that takes a keyboard-wedge scan itself, before the host's sink sees it.
/// </summary>
public interface IHidDirectInput
{
    /// <summary>Returns <c>true</c> when the scan was taken over.</summary>
    bool OnHidScan(ScanEvent e);
}

/// <summary>Finds the direct receiver that holds the focus.</summary>
public static class HidDirectInput
{
    /// <summary>
    /// The nearest <see cref="IHidDirectInput"/> from <paramref name="focused"/> up through
    /// <paramref name="parentOf"/>, looking at most <paramref name="maxDepth"/> elements; null when none.
    /// </summary>
    public static IHidDirectInput? Find(object? focused, Func<object, object?> parentOf, int maxDepth)
    {
        for (var (o, n) = (focused, 0); o is not null && n < maxDepth; o = parentOf(o), n++)
            if (o is IHidDirectInput direct) return direct;
        return null;
    }
}
