namespace Garvora.Core.SupportDiag;

/// <summary>
/// Desktop's wire to the shared diagnostics intake: poll pending consents, answer one, start a
/// self-report, upload each part through its own signed single-part URL, then complete.
/// Completion names exactly the parts the plan produced. All authentication is the app bearer
/// the caller attaches at the HTTP layer.
/// </summary>
public interface IDiagApi
{
    /// <summary>
    /// Polls for consent requests; each one is answered through AnswerAsync.
    /// </summary>
    Task<IReadOnlyList<DiagPending>> PendingAsync(CancellationToken ct = default);
    /// <summary>
    /// The device description is sent whether accept is true or false.
    /// </summary>
    Task<DiagAnswerReply> AnswerAsync(string id, bool accept, DiagDevice device, CancellationToken ct = default);
    /// <summary>
    /// These part names are the ones completion must name later, exactly.
    /// </summary>
    Task<DiagSelfReply> SelfAsync(string note, IReadOnlyList<string> parts, DiagDevice device, CancellationToken ct = default);
    /// <summary>PUT one exact part to its signed URL: the blob content type, the
    /// blob-version header, nothing else. Transport failure or non-2xx throws.</summary>
    Task PutPartAsync(string uploadBase, string part, string ticket, string body, CancellationToken ct = default);
    /// <summary>Complete with the plan's part names. 404 (expired/consumed/unknown) is a
    /// normal terminal outcome: it returns, never throws, so the caller can
    /// report once and stop instead of retrying forever.</summary>
    Task CompleteAsync(string uploadBase, string ticket, IReadOnlyDictionary<string, string> parts, CancellationToken ct = default);
}
