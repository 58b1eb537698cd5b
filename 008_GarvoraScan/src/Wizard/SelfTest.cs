namespace Garvora.Scan.Wizard;

/// <summary>Traffic-light bucket. Render maps these to the theme (no colour here).</summary>
public enum CheckLevel
{
    /// <summary>
    /// Ordered from best to worst.
    /// </summary>
    Ok,
    Info,
    Warn,
    Fail,
}

/// <summary>
/// One diagnostic row, keyed semantically. Render keys its action routing off the case —
/// never off any string, and panels iterate by case.
/// </summary>
public enum CheckKind
{
    /// <summary>Source names the endpoint or capability.</summary>
    Source,
    /// <summary>Layout spec is a fixed format.</summary>
    LayoutFixed,
    /// <summary>Layout spec is not a marking layout.</summary>
    NotMarking,
    /// <summary>All AIM ids report on.</summary>
    GsOk,
    /// <summary>Some AIM ids report off — a restore step follows.</summary>
    GsRestored,
    /// <summary>The endpoint could not answer the AIM output query.</summary>
    GsMissing,
    /// <summary>Decode duration within the fast threshold.</summary>
    SpeedOk,
    /// <summary>Slow decodes observed — a re-probe step follows.</summary>
    SpeedSlow,
    /// <summary>How-to / empty-readings hint.</summary>
    GsHowTo,
}
