using System;
using System.Collections.Generic;

namespace Garvora.UI.Input;

/// <summary>The pure kinematics of <see cref="DragScroll"/>: decisions a unit test can run without a pointer,
/// a viewport, or a clock other than the elapsed time handed in.</summary>
/// <remarks>
/// <para>
/// Slop is 10 device-independent pixels, the distance that separates a pan from a click.
/// </para>
/// <para>
/// Both rates are uncalibrated defaults tuned for a 96-DPI pointer reading. <see cref="MaxVelocity"/> is the
/// flinging ceiling; <see cref="MinVelocity"/> decides "came to a stop" — it must fall below whatever
/// <see cref="Step"/> asymptotically approaches or the coasting loop never yields.
/// </para>
/// </remarks>
public static class DragScrollRule
{
  /// <summary>The distance a pointer travels before a press becomes a pan.</summary>
  public const double Slop = 10;

  /// <summary>How much recent motion velocity is averaged over; motion older than this has stopped counting,
  /// so "pause, then release" reads as a stop rather than a leftover fling.</summary>
  public const double VelocityWindowMs = 100;

  /// <summary>The fastest coast the conversion will commit to.</summary>
  public const double MaxVelocity = 8;

  /// <summary>Below this the motion is not credible evidence of a fling.</summary>
  public const double MinVelocity = 0.05;

  /// <summary>The decay time constant of a coast computed by <see cref="Step"/>.</summary>
  public const double DecayMs = 325;

  /// <summary>
  /// The axis a press has committed to, once it has moved past the slop distance: the dominant one, and only if
  /// the consumer declared it. The slop is measured per axis, a square rather than a true radius, and
  /// <paramref name="vertical"/> wins an equal-axes tie.
  /// </summary>
  /// <returns><c>null</c> while still inside the slop distance, or when the consumer has not declared the
  /// dominant axis — the press then remains a click.</returns>
  public static DragAxis? Start(double dx, double dy, bool vertical, bool horizontal)
  {
    var ax = Math.Abs(dx);
    var ay = Math.Abs(dy);
    // The slop is checked per axis: dx 7, dy 8 is still a click, while dx 0, dy 10 starts a pan.
    if (Math.Max(ax, ay) < Slop)
      return null;
    // A dominant axis the consumer did not declare yields null, even if the other axis is
    // declared: dx 12, dy 3 with only vertical set stays a click.
    return vertical && ay >= ax ? DragAxis.Vertical
      : horizontal && ax > ay ? DragAxis.Horizontal
      : null;
  }

  /// <summary>
  /// The gesture's velocity: the mean of the motion inside <see cref="VelocityWindowMs"/> of the newest sample,
  /// in <b>pixels per millisecond</b> along the pan's own axis, clamped to ±<see cref="MaxVelocity"/>.
  /// </summary>
  /// <remarks>
  /// Mean, not the newest delta: one noisy sample at the last point must not speed up a coast that was
  /// otherwise steady, and one still sample must not erase a fling that carried right up to release. A window
  /// whose timestamps do not advance describes no motion and yields no velocity.
  /// </remarks>
  public static double Velocity(IReadOnlyList<(double T, double Pos)> samples, double nowMs)
  {
    // One sample gives no time span, so there is no velocity to measure.
    if (samples.Count < 2)
      return 0;
    var last = samples[^1];
    // The window is measured from the release time as well as between samples, so a pause of more
    // than 100 ms before letting go cancels the fling.
    if (nowMs - last.T > VelocityWindowMs)
      return 0; // Released well after the motion stopped: no fling.
    var old = last;
    // Walks back from the newest sample to the oldest one still within 100 ms of it. This relies
    // on samples being in time order.
    for (var i = samples.Count - 2; i >= 0; i--)
    {
      if (last.T - samples[i].T > VelocityWindowMs)
        break;
      old = samples[i];
    }
    var dt = last.T - old.T;
    // Equal timestamps would divide by zero, so they report no velocity instead.
    if (dt <= 0)
      return 0;
    // Worked numbers: old (120 ms, 140 px), last (200 ms, 300 px) gives 160 / 80 = 2 px/ms, well
    // under the ±8 clamp.
    var v = (last.Pos - old.Pos) / dt;
    return Math.Abs(v) < MinVelocity ? 0 : Math.Clamp(v, -MaxVelocity, MaxVelocity);
  }

  /// <summary>
  /// One frame's flight: the offset to add and the velocity to carry on, after <paramref name="dtMs"/>
  /// ms of frame time with the <see cref="DecayMs"/> time constant.
  /// </summary>
  /// <remarks>
  /// The exact solution of <c>v'(t) = -v/DecayMs</c> integrated over the frame gives both directly:
  /// the offset over the frame is <c>v·DecayMs·(1-e^(-dt/DecayMs))</c> and velocity decays by
  /// <c>e^(-dt/DecayMs)</c>, so a coast covers about <c>v·DecayMs</c> pixels in total with no overshoot and no
  /// stepping — frame rate changes the smoothness, not the distance.
  /// </remarks>
  public static (double Advance, double Velocity) Step(double velocity, double dtMs)
  {
    // A zero or negative frame time moves nothing and carries the velocity on unchanged.
    if (dtMs <= 0 || velocity == 0)
      return (0, velocity);
    // Worked numbers: v 2, dt 16 gives k ≈ 0.952, an advance of about 31.2 px and a carried
    // velocity of about 1.904.
    var k = Math.Exp(-dtMs / DecayMs);
    var decayed = velocity * k;
    // Exponential decay never reaches zero on its own, so snapping below MinVelocity is what lets
    // the coast end.
    return (velocity * DecayMs * (1 - k), Math.Abs(decayed) < MinVelocity ? 0 : decayed);
  }
}
