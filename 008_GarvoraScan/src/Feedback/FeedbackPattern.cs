namespace Garvora.Scan.Feedback;

/// <summary>One beep in a sequence: pitch(es) + duration. Multiple pitches sound at once.</summary>
public sealed record ToneStep(IReadOnlyList<double> Hz, int Ms)
{
    /// <summary>
    /// A player treats an empty Hz list as a rest of Ms milliseconds.
    /// </summary>
    public static ToneStep Silence(int ms) => new([], ms); // Hz empty → silence
}

/// <summary>
/// The device-neutral semantic of a scan-feedback result class: see <see cref="ForClass"/>.
/// A player walks <see cref="Steps"/> and <see cref="FlashMs"/>.
/// </summary>
public sealed record FeedbackPattern(
    FeedbackSeverity Severity,
    IReadOnlyList<(FeedbackTone Tone, int DurationMs)> Tones,
    int ToneGapMs = 140)
{
    /// <summary>Mapping from a terminal event class. Total — an unlisted class degrades to the
    /// generic error pattern.</summary>
    public static FeedbackPattern ForClass(ScanEventClass c) => c switch
    {
        ScanEventClass.Ok => new(FeedbackSeverity.Ok, [(FeedbackTone.Beep, 80)]),
        ScanEventClass.Duplicate => new(FeedbackSeverity.Warn, [(FeedbackTone.Beep2, 120)]),
        ScanEventClass.OverPlan => new(FeedbackSeverity.Warn, [(FeedbackTone.Nack, 120), (FeedbackTone.Beep, 80)]),
        ScanEventClass.Extra => new(FeedbackSeverity.Warn, [(FeedbackTone.Nack, 120), (FeedbackTone.Nack, 120)]),
        ScanEventClass.Fefo => new(FeedbackSeverity.Warn, [(FeedbackTone.Prompt, 150), (FeedbackTone.Nack, 120)]),
        ScanEventClass.MarkingIncomplete => new(FeedbackSeverity.Warn, [(FeedbackTone.Nack, 120), (FeedbackTone.Prompt, 150)]),
        ScanEventClass.CellRequired or ScanEventClass.BatchRequired => new(FeedbackSeverity.Info, [(FeedbackTone.Prompt, 150)]),
        ScanEventClass.NotFound => new(FeedbackSeverity.Error, [(FeedbackTone.Error, 300)]),
        ScanEventClass.MarkingWrong or ScanEventClass.CellWrong => new(FeedbackSeverity.Error, [(FeedbackTone.Error, 200), (FeedbackTone.Error, 200)]),
        ScanEventClass.MarkingTaken or ScanEventClass.Expired => new(FeedbackSeverity.Error, [(FeedbackTone.Error, 150), (FeedbackTone.Error, 150), (FeedbackTone.Error, 150)]),
        _ => new(FeedbackSeverity.Error, [(FeedbackTone.Nack, 400)]),
    };

    /// <summary>
    /// Errors flash twice as long, 900 ms against 450 ms for every other severity.
    /// </summary>
    public int FlashMs => Severity == FeedbackSeverity.Error ? 900 : 450;

    /// <summary>Expands each tone to its shape, truncated to that tone's duration, with a
    /// <see cref="ToneGapMs"/> silence between tones.</summary>
    public IReadOnlyList<ToneStep> Steps()
    {
        var steps = new List<ToneStep>();
        for (var i = 0; i < Tones.Count; i++)
        {
            // The gap goes only between tones, so one tone gives no leading or trailing silence.
            if (i > 0) steps.Add(ToneStep.Silence(ToneGapMs));
            // DurationMs caps the shape: Beep2 at 120 ms plays 35 on, 85 of the 200 ms silence,
            // and drops the second beep.
            steps.AddRange(Truncate(Shape(Tones[i].Tone), Tones[i].DurationMs));
        }
        return steps;
    }

    /// <summary>
    /// Error and any other tone share the rising three-note shape, 990 ms long before truncation.
    /// </summary>
    private static IEnumerable<ToneStep> Shape(FeedbackTone t) => t switch
    {
        FeedbackTone.Beep => [new([400, 1200], 35)],                        // ok
        FeedbackTone.Beep2 => [new([400, 1200], 35), ToneStep.Silence(200), new([400, 1200], 35)],
        FeedbackTone.Nack => [new([300, 400, 500], 400)],                    // three-pitch chord
        FeedbackTone.Prompt => [new([400, 1200], 200)],                      // longer medium
        _ => [new([950], 330), new([1400], 330), new([1800], 330)],         // error
    };

    private static IEnumerable<ToneStep> Truncate(IEnumerable<ToneStep> shape, int ms)
    {
        var left = ms;
        foreach (var s in shape)
        {
            // Once the budget is spent, later segments are omitted entirely rather than emitted at
            // zero length.
            if (left <= 0) break;
            // Error at 300 ms gives 300 ms of the first 330 ms note and nothing more; a budget of
            // zero or less yields no steps.
            var take = Math.Min(left, s.Ms);
            yield return s with { Ms = take };
            left -= take;
        }
    }
}
