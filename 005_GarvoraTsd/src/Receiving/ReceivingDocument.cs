/*
 * Declares the receiving backend and its message kinds. The backend reads bases and a session, and
 * builds a discrepancy act PDF for a session. Invoice recognition runs under one recognition id:
 * photos are uploaded, recognition is started with a list of photo keys, and its state is read
 * back.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Receiving;

public interface IReceivingBackend
{
    Task<TsdApiResult<ReceivingBases>> BasesAsync();
    Task<TsdApiResult<ReceivingSessionInfo>> SessionAsync(string sessionId);

    /// <summary>
    /// Each uploaded photo returns a string in its result, while StartRecognitionAsync takes a list
    /// of photo keys for the same recognition id.
    /// </summary>
    Task<TsdApiResult<string>> UploadInvoicePhotoAsync(string recognitionId, InvoicePhoto photo);
    Task<TsdApiResult<bool>> StartRecognitionAsync(string recognitionId, IReadOnlyList<string> photoKeys);
    Task<TsdApiResult<RecognitionState>> RecognitionAsync(string recognitionId);

    Task<TsdApiResult<DiscrepancyActPdf>> ActAsync(string sessionId);
}

public enum ReceivingMessageKind
{
    Text,
    Journal,
    OverPlanScan,
    ExtraScan,
    BatchExpired,
    BoxLater,
    UnknownCode,
    SeveralProducts,
    NotProductCode,
    BadScan,
    Posted,
    PostFailed,
    PostNeedsNetwork,
    PoReceivedFull,
    PoReceivedPartial,
    PoOrders,
    SubstituteDone,
    ActSaved,
    ActNoPlan,
    ActFailed,
}
