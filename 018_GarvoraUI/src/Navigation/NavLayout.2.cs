namespace Garvora.UI.Navigation;

/// <summary>Pure responsive policy for <see cref="GarvoraNavigationHost"/> (unit-testable without the WPF toolkit).</summary>
public static class NavLayout
{
    /// <summary>Window width (device-independent pixels) at and above which the navigation rail sits left; below it the bar goes to the top.</summary>
    public const double WideThreshold = 720;

    /// <summary>The layout for a window width: wide → <see cref="NavPlacement.Left"/>, narrow → <see cref="NavPlacement.Top"/>.</summary>
    public static NavPlacement For(double windowWidth)
        => windowWidth >= WideThreshold ? NavPlacement.Left : NavPlacement.Top;

    /// <summary>The layout for a window width in a given <see cref="NavMode"/>: <see cref="NavMode.Bottom"/> always puts the bar below; any other mode defers to <see cref="For(double)"/>.</summary>
    public static NavPlacement For(double windowWidth, NavMode mode)
        => mode == NavMode.Bottom ? NavPlacement.Bottom : For(windowWidth);

    /// <summary>
    /// Arrow-key selection cycling: from <paramref name="current"/> by <paramref name="step"/>
    /// modulo the item count (negative-safe). A negative (unselected) current counts as just
    /// before index 0 for a forward step, so +1 lands on the first item, and as index 0 for a
    /// backward step, so -1 lands on the last; count ≤ 0 → -1 (nothing to select).
    /// </summary>
    public static int Cycle(int current, int count, int step)
        => count <= 0
            ? -1
            : ((current < 0 ? (step > 0 ? -1 : 0) : current) + (step % count) + count) % count;
}
