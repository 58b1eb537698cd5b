namespace Garvora.Pos.Catalog;

/// <summary>
/// Everything the live settings loop touches, injected: <see cref="TimeProvider"/>
/// for the clock seam; delay, jitter and render injected as well.
/// </summary>
public sealed class PosSettingsLiveOptions
{
  public required Func<string> LocationId { get; init; }
  public required Func<string, string?, System.Threading.CancellationToken, System.Threading.Tasks.Task<PosSettingsRead>> Read { get; init; }
  public required Func<string, System.Threading.CancellationToken, System.Threading.Tasks.Task<PosViewSettings>> Compose { get; init; }
  /// <summary>The scoped apply. Returning counts as success; it throws or
  /// it returns.</summary>
  public required Func<string, PosViewSettings, System.Threading.Tasks.Task> Apply { get; init; }

  /// <summary>The precedence inputs at APPLY time (not read time — a read
  /// that completed under no sheet can apply under one). Default none.</summary>
  public Func<IReadOnlyList<string>> Overrides { get; init; } = () => [];
  public Func<bool> PaymentOpen { get; init; } = () => false;

  public Func<bool> Active { get; init; } = () => true;
  public Action<string> Log { get; init; } = _ => { };

  public TimeProvider Time { get; init; } = TimeProvider.System;
  /// <summary>
  /// Injected with Time so tests can step the loop without real waits.
  /// </summary>
  public Func<TimeSpan, System.Threading.CancellationToken, System.Threading.Tasks.Task> Delay { get; init; }
    = static (d, ct) => System.Threading.Tasks.Task.Delay(d, ct);
  /// <summary>
  /// Random.Next excludes its upper bound, so 30_001 makes the range symmetric, from -30_000 to
  /// 30_000 inclusive.
  /// </summary>
  public Func<int> Jitter { get; init; } = static () => System.Random.Shared.Next(-30_000, 30_001);
  public TimeSpan ReadTimeout { get; init; } = TimeSpan.FromSeconds(5);

  /// <summary>One composite render pass; a null task skips the draw wait.</summary>
  public Func<System.Threading.Tasks.Task?> RenderPass { get; init; } = static () => null;
  public TimeSpan RenderWaitCap { get; init; } = TimeSpan.FromSeconds(2);
}

/// <summary>
/// One settings apply, as a record, with its log line.
/// </summary>
public sealed record PosSettingsApplied(
  string LocationId,
  string? Rev,
  string? ETag,
  string Via,
  string? By,
  long? StartedAt,
  long? At,
  long? ServerAt,
  long ReceivedAt,
  long AppliedAt)
{
  public long? ReadMs { get; init; }
  public long? ComposeMs { get; init; }
  public long? ApplyMs { get; init; }

  /// <summary>
  /// StartedAt wins over At, and when both are null the latency is null. For example, StartedAt
  /// 1000 and AppliedAt 1450 give 450.
  /// </summary>
  public long? LatencyMs => (StartedAt ?? At) is { } s ? AppliedAt - s : null;

  /// <summary>The grep line — both timestamps, both spellings.</summary>
  public string LogLine =>
    $"pos.settings.applied rev={Rev ?? "-"} etag={ETag ?? "-"} via={Via} by={By ?? "-"} startedAt={N(StartedAt)} at={N(At)} " +
    $"serverAt={N(ServerAt)} receivedAt={ReceivedAt} appliedAt={AppliedAt} latencyMs={N(LatencyMs)} " +
    $"readMs={N(ReadMs)} composeMs={N(ComposeMs)} applyMs={N(ApplyMs)}";

  /// <summary>
  /// Invariant culture keeps the numbers in the log line the same on every locale. Null prints "-",
  /// matching the other absent fields.
  /// </summary>
  private static string N(long? v) => v?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-";
}
