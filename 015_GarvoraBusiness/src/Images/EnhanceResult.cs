namespace Garvora.Business.Images;

/// <summary>Outcome of an AI image-edit submit.</summary>
public abstract record EnhanceResult
{
    /// <summary>
    /// A private constructor means only the nested records can derive, so Done, Pending and Error
    /// are the full set of outcomes.
    /// </summary>
    private EnhanceResult() { }

    /// A result was saved as a dish photo.
    public sealed record Done(string ImageUrl) : EnhanceResult;
    /// The edit is still in progress.
    public sealed record Pending : EnhanceResult;
    public sealed record Error(string Message) : EnhanceResult;
}
