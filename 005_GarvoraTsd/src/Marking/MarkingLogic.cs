/*
 * Declares the marking backend, the label printer and the verdict and message kinds. The backend
 * expands a box by SSCC, checks codes in a registry, and reads UPD headers, single UPDs and a
 * session's posted marking. The text provider turns verdicts and box outcomes into strings, some
 * filled with an SSCC and a count. A static holder exposes one printer to the rest of the code.
 */
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Marking;

public interface IMarkingBackend
{
    Task<TsdApiResult<BoxInfo>> ExpandAsync(string sscc);

    /// <summary>
    /// Codes are sent and checked as a batch, returning one RegistryCode list for the whole
    /// request.
    /// </summary>
    Task<TsdApiResult<IReadOnlyList<RegistryCode>>> CodesAsync(IReadOnlyList<string> codes);

    Task<TsdApiResult<IReadOnlyList<UpdHeader>>> UpdsAsync();

    Task<TsdApiResult<UpdDoc>> UpdAsync(string updId);

    Task<TsdApiResult<PostedMarking>> PostedMarkingAsync(string sessionId);
}

public interface IMarkingLabelPrinter
{
    Task<string> PrintKmAsync(string code);
}

public enum MarkingVerdictKind
{
    Ok,
    Incomplete,
    NotInUpd,
    Taken,
    Retired,
    NotInStock,
    AlreadyRegistered,
}

/// <summary>
/// Box texts take the SSCC, and the not-in-UPD and skipped texts also take a count n to fill in.
/// </summary>
public interface IMarkingTexts
{
    string Verdict(MarkingVerdictKind kind);
    string NeedNetwork { get; }
    string BoxUnknown(string sscc);
    string BoxDisaggregated(string sscc);
    string BoxFailed(string reason);
    string BoxAccepted(string sscc);
    string BoxMixed(string sscc);
    string BoxNotInUpd(string sscc, int n);
    string BoxSkipped(string sscc, int n);
}

public enum MarkingMessageKind
{
    Text,
    NeedNetwork,
    CurrentBox,
    NotProductCode,
    UnknownCode,
    DisHint,
    ScanBoxFirst,
    Journal,
    Posted,
    PostedRecorded,
    PostedAwaiting,
    PostFailed,
    PostNeedsNetwork,
}

public static class MarkingLabelPrinter
{
    /// <summary>
    /// A shared, settable slot; volatile makes each read see the latest assigned printer across
    /// threads. It is null until code assigns it.
    /// </summary>
    public static volatile IMarkingLabelPrinter Printer;
}
