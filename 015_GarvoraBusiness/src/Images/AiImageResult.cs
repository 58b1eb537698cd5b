namespace Garvora.Business.Images;

/// <summary>
/// What an AI image generation ends with: the image, or why there is none. The private
/// constructor means the nested records are the only cases.
/// </summary>
public abstract record AiImageResult
{
    private AiImageResult() { }

    public sealed record Done(string Image) : AiImageResult;
    public sealed record Failed(AiFailure Kind, string? Detail) : AiImageResult;
}
