namespace Garvora.Scan.Feedback;

// The scan-feedback stance: outcome classes, severities and tones. Render maps these onto the theme.

/// <summary>Every scan outcome a page can land, closed set — the glue maps each input onto
/// exactly one; the strip renders it.</summary>
public enum ScanEventClass
{
    /// <summary>
    /// The class names a page outcome; severity and tone are separate enums, so this set carries no
    /// rendering.
    /// </summary>
    Ok,
    Duplicate,
    NotFound,
    Extra,
    OverPlan,
    MarkingWrong,
    MarkingTaken,
    MarkingIncomplete,
    CellWrong,
    CellRequired,
    BatchRequired,
    Expired,
    Fefo,
    Blocked,
}

/// <summary>How hard the feedback strip hits. Render state, not a wire value.</summary>
public enum FeedbackSeverity
{
    /// <summary>
    /// Ordered from mildest to hardest.
    /// </summary>
    Ok,
    Info,
    Warn,
    Error,
}

/// <summary>What a feedback strip plays. Render maps each onto a platform tone.</summary>
public enum FeedbackTone
{
    Beep,
    Beep2,
    Nack,
    Prompt,
    Error,

    // The POS names: a click for an accepted scan, a low alert for a rejected one.
    Click = Beep,
    Alert = Nack,
}
