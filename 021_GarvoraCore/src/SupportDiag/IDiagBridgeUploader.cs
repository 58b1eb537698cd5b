namespace Garvora.Core.SupportDiag;

/// <summary>
/// Uploads one diagnostics part through the native bridge and returns the ETag the store
/// recorded (the entity tag becomes the completion part id). Transport or non-2xx status throws.
/// </summary>
public interface IDiagBridgeUploader
{
    /// <summary>
    /// The returned ETag becomes this part's id at completion.
    /// </summary>
    Task<string> UploadAsync(string requestId, string uploadUrl, string ticket, CancellationToken ct = default);
}
