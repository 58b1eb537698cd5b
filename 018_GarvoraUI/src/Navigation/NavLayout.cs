namespace Garvora.UI.Navigation;

/// <summary>The pure decisions behind adaptive navigation; see <see cref="NavMode"/> for the platform one and why.</summary>
public static class NavLayout
{
  /// <summary>
  /// The width at which the rail moves to the left of the content — a desktop / tablet-landscape width.
  /// Below it the rail sits at the top.
  /// </summary>
  public const double WideThreshold = 720;

  /// <summary>
  /// The rail from the window's available width alone: on the left at or above <see cref="WideThreshold"/>,
  /// at the top below it. It is a breakpoint, not an orientation query.
  /// </summary>
  public static NavPlacement For(double windowWidth)
    => windowWidth >= WideThreshold ? NavPlacement.Left : NavPlacement.Top;

  /// <summary>
  /// Where the rail stands for a caller that pins a posture instead of inheriting the breakpoint.
  /// </summary>
  /// <remarks>
  /// A <see cref="NavMode.Bottom"/> caller always takes the bottom band, even on a wide window; any other mode
  /// follows the width rule.
  /// </remarks>
  public static NavPlacement For(double windowWidth, NavMode mode)
    => mode == NavMode.Bottom ? NavPlacement.Bottom : For(windowWidth);

  /// <summary>
  /// The member <paramref name="step"/> positions from <paramref name="current"/> in a list of
  /// <paramref name="count"/>, wrapping past either end; an absent selection resolves by direction and
  /// an empty list has nothing to select.
  /// </summary>
  public static int Cycle(int current, int count, int step)
  {
    // An empty list answers -1, meaning nothing is selected. Worked values: current -1, step +1,
    // count 5 gives 0; current -1, step -1 gives 4; current 0, step -1 gives 4. step % count keeps
    // large steps in range, so adding count once is enough.
    if (count <= 0)
      return -1;
    // Adding count before the final modulo makes a negative step wrap the same way a positive one does instead
    // of going negative, which is what a left arrow wants from the first member.
    return (((current < 0 ? (step > 0 ? -1 : 0) : current) + step % count) + count) % count;
  }
}
