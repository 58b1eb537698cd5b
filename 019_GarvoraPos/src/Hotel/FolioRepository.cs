/*
 * Reads the owner's "folios.json" into a map from string keys to folio lists, falling back to an
 * empty map, and writes folio updates. An update goes to the signal sink when one is injected;
 * otherwise it is uploaded as a signal file to the brand's orders bucket. Holds are turned into an
 * update object and use the same write path. Times come from the injected TimeProvider, or the
 * system clock when none is given.
 */
using System.Text.Json.Nodes;
using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Core.Signal;
using Garvora.Core.Storage;
using Garvora.Core.Session;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Sync;
using Garvora.Sync;
namespace Garvora.Pos.Hotel;

public sealed class FolioRepository
{
    private readonly IS3Storing _s3;
    private readonly ISessionProviding _sessions;
    private readonly ISignalCommandSink? _sink;
    private readonly TimeProvider? _time;

    public FolioRepository(
        IS3Storing s3,
        ISessionProviding sessions,
        ISignalCommandSink? sink = null,
        TimeProvider? time = null)
    {
        _s3 = s3;
        _sessions = sessions;
        _sink = sink;
        _time = time;
    }

    /// <summary>
    /// Unix milliseconds, passed to the owner-file read as a clock delegate.
    /// </summary>
    private long Now() => (_time ?? TimeProvider.System).GetUtcNow().ToUnixTimeMilliseconds();

    public Task<CopyRead<IReadOnlyDictionary<string, IReadOnlyList<PosFolio>>>> ReadAsync(
        CancellationToken ct = default)
    {
        var empty = new Dictionary<string, IReadOnlyList<PosFolio>>();
        return PosCanonRead.ReadOwnerFileAsync<IReadOnlyDictionary<string, IReadOnlyList<PosFolio>>>(
            _s3, _sessions, "folios.json", empty, PosFoliosFile.Parse, Now, ct);
    }

    /// <summary>
    /// Only the domain is upper-cased. For example, domain "abc" and folio "F1" give
    /// "ABC/F1.folio.json".
    /// </summary>
    public static string TargetPath(string domain, string folioId) =>
        domain.ToUpperInvariant() + "/" + folioId + ".folio.json";

    public Task<SignalResult> WriteHoldAsync(
        string domain,
        string locationId,
        string folioId,
        PosFolioHold hold,
        string by,
        CancellationToken ct = default) =>
        WriteUpdateAsync(domain, locationId, folioId,
            BarPreauth.HoldSignal(folioId, hold, by), ct);

    public async Task<SignalResult> WriteUpdateAsync(
        string domain,
        string locationId,
        string folioId,
        JsonObject update,
        CancellationToken ct = default)
    {
        // Checked before either write route, so sink commands and file uploads both pass the
        // payment write gate.
        PosWriteGate.Current.Ensure(PosWritePoint.Payment, nameof(WriteUpdateAsync));
        var target = TargetPath(domain, folioId);
        var bucket = _sessions.Brand.OrdersBucket;
        if (_sink is not null)
        {
            // The op field names the command: op "pay" gives "folio.pay", and a missing or null op
            // gives "folio.update". A non-string op throws here.
            var op = update["op"]?.GetValue<string>() ?? "update";
            var command = new SignalCommand(
                new SignalTarget.Signal(bucket, target, "update"),
                "folio." + op,
                update,
                "folio:" + folioId,
                locationId);
            return await _sink.SubmitAsync(command, ct).ConfigureAwait(false);
        }
        // Built outside the try so that a failed upload can still report the path.
        var path = SignalFile.SignalPath(target, "update", _time);
        try
        {
            var body = SignalFile.JsonString(update, _time);
            await _s3.UploadTextAsync(bucket, path, body, ct).ConfigureAwait(false);
            return new SignalResult(true, "success", path, null, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return new SignalResult(false, "failed", path, ex.Message, null);
        }
    }
}
