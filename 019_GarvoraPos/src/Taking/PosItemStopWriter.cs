using System.Text.Json.Nodes;
using Garvora.Core.Signal;
using Garvora.Core.Storage;
using Garvora.Pos.Design.Session;

namespace Garvora.Pos.Taking;

/// <summary>
/// Product ops on <c>PosItemStop</c>: arms an item stop for a location.
///
/// An op travels as the next versioned signal object, uploaded to the data bucket under the owner's signal
/// path and chained by its own signal id.
/// </summary>
public sealed class PosItemStopWriter(
  IS3Storing storage,
  Func<string> dataBucket,
  Func<CancellationToken, Task<string>> ownerId,
  Func<bool> writable,
  Func<long>? clock = null)
{
  private IS3Storing _storage = storage;
  private Func<string> _dataBucket = dataBucket;
  private Func<CancellationToken, Task<string>> _ownerId = ownerId;
  private Func<bool> _writable = writable;
  private readonly Func<long> _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

  /// <summary>Whether the seam is reachable at all.</summary>
  public bool Writable => _writable();

  /// <summary>
  /// Arms <paramref name="mode"/>'s stop of <paramref name="itemId"/> in <paramref name="categoryId"/>
  /// under <paramref name="locationId"/>, with its <c>until</c> computed for <paramref name="timezone"/>.
  /// Returns <c>Unsupported</c> when the seam is not writable, <c>Failed</c> when the write gate refuses
  /// or the write fails, and <c>Unpublished</c> when the upload hits a network error or timeout.
  /// </summary>
  public async Task<(PosStopWrite Result, string Until)> SetAsync(
    string itemId, string categoryId, string locationId, PosStopMode mode, string timezone,
    CancellationToken ct = default)
  {
    // When the seam is not writable or the gate refuses, no until is computed and the returned
    // Until is null.
    if (!_writable()) return (PosStopWrite.Unsupported, null!);
    if (PosWriteGate.Current.Refuses(PosWritePoint.StopList, nameof(SetAsync))) return (PosStopWrite.Failed, null!);
    // A single clock read feeds both the until and the signal timestamp, so the two always agree.
    var now = _clock();
    var until = PosItemStop.UntilFor(mode, timezone, now);
    try
    {
      var owner = await _ownerId(ct).ConfigureAwait(false);
      // The same signal id names the upload path and seeds the chain id.
      var signalId = SignalFile.SignalId();
      // Every mode except Return passes true for the location update.
      var parsed = PosItemStop.SignalBody(
        itemId, categoryId, PosItemStop.UpdatesFor(locationId, mode != PosStopMode.Return, until),
        now, PosItemStop.ChainIdOf(signalId));
      await _storage.UploadTextAsync(
          _dataBucket(), PosItemStop.SignalPath(owner, signalId), parsed.ToJsonString(), ct)
        .ConfigureAwait(false);
      return (PosStopWrite.Accepted, until);
    }
    catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
    {
      // Cancellation by the caller propagates. Any other failure still returns the computed until
      // alongside the result.
      return (ex is HttpRequestException or TimeoutException ? PosStopWrite.Unpublished : PosStopWrite.Failed, until);
    }
  }
}
