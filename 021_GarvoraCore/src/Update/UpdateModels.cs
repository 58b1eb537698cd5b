namespace Garvora.Core.Update;

/// <summary>An available update: its version, size and an optional payload such as the
/// resolved <see cref="CdnRelease"/>.</summary>
public sealed record UpdateFound(string Version, long SizeBytes = 0, object? Payload = null);

public sealed record UpdateCheckResult(UpdateCheckOutcome Outcome, UpdateFound? Found = null)
{
    /// <summary>
    /// Shared instances; record equality is by value, so comparing against them also matches new
    /// equivalent results.
    /// </summary>
    public static readonly UpdateCheckResult UpToDate = new(UpdateCheckOutcome.UpToDate);
    public static readonly UpdateCheckResult Unavailable = new(UpdateCheckOutcome.Unavailable);
}

/// <summary>Outcome of one install pass, with the failure reason and an optional command.</summary>
public sealed record UpdateInstallResult(UpdateInstallOutcome Outcome,
    UpdateFailure Failure = UpdateFailure.None, string? Command = null)
{
    /// <summary>
    /// Failures built here carry no command.
    /// </summary>
    public static UpdateInstallResult Fail(UpdateFailure f) => new(UpdateInstallOutcome.Failed, f);
}

/// <summary>Consumer-facing update state.</summary>
public sealed record UpdateState(UpdateStage Stage, string? Version = null, long SizeBytes = 0,
    double Progress = 0, UpdateFailure Failure = UpdateFailure.None, string? Command = null)
{
    public static readonly UpdateState None = new(UpdateStage.Hidden);
    /// <summary>
    /// Hidden and Waiting both count as not visible; every other stage is shown.
    /// </summary>
    public bool Visible => Stage is not UpdateStage.Hidden and not UpdateStage.Waiting;
}

/// <summary>One row of the tool-update list.</summary>
public sealed record UpdateRow(UpdateRowStage Stage, string Current,
    string? Available = null, long SizeBytes = 0);
