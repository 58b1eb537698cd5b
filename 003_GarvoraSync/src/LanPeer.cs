/*
 * Queues outgoing text for one connected peer and sends it from a single background writer,
 * alongside a periodic ping. Each offered message goes into an unbounded channel and adds its
 * length to a pending counter, which the writer releases after each send and WaitBelowAsync polls
 * for backpressure. Nothing is sent until StartWriter runs. When the writer loop ends, whether by
 * end marker, Close, cancellation or an error, its finally cancels the peer and closes the link.
 */
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Garvora.Sync;

internal sealed class LanPeer
{
    private static readonly string PingText = LanJson.Write(new JsonObject { ["t"] = "ping" });

    private readonly Channel<string?> _outbox = Channel.CreateUnbounded<string?>(new UnboundedChannelOptions { SingleReader = true });
    private readonly CancellationTokenSource _cts = new();

    // Unsent downstream text length: added when a message is offered, released once it has been written.
    private long _pending;
    public LanPeer(string nodeId, LanSecureLink link, int tier, LanIdent? ident = null, bool isBridge = false, ILanAuth? auth = null, LanAdmission? level = null)
    { NodeId = nodeId; Link = link; Tier = tier; Ident = ident; IsBridge = isBridge; Auth = auth; Level = level ?? LanAdmission.Full; }
    public string NodeId { get; }
    public LanSecureLink Link { get; }
    public int Tier { get; }
    public LanIdent? Ident { get; set; }
    public bool IsBridge { get; set; }
    public ILanAuth? Auth { get; }
    public LanAdmission Level { get; set; }
    public bool Syncing { get; set; }

    public void Offer(JsonObject msg) => OfferText(LanJson.Write(msg));
    public void OfferText(string text)
    {
        Interlocked.Add(ref _pending, text.Length);
        // The write fails once Close has completed the channel, so the length added just before is
        // taken back and Pending does not keep growing.
        if (!_outbox.Writer.TryWrite(text)) Interlocked.Add(ref _pending, -text.Length);
    }
    public long Pending => Interlocked.Read(ref _pending);

    // Receiver backpressure: waits until the unread downstream depth is <= limit. timeoutMs bounds the
    // wait; a peer that never drains, or one that is cancelled, yields false.
    public async Task<bool> WaitBelowAsync(long limit, long timeoutMs)
    {
        // Math.Max gives a zero or negative timeout at least one millisecond of waiting, measured
        // on the monotonic tick count.
        long deadline = Environment.TickCount64 + Math.Max(1, timeoutMs);
        while (Pending > limit)
        {
            if (_cts.IsCancellationRequested || Environment.TickCount64 > deadline) return false;
            await Task.Delay(5).ConfigureAwait(false);
        }
        // Reached when the depth is already at or below the limit, but a cancelled peer still
        // reports false.
        return !_cts.IsCancellationRequested;
    }

    // Queues an end marker: the writer sends everything offered before it, then closes the link.
    public void CloseAfterFlush() => _outbox.Writer.TryWrite(null);

    public void StartWriter(long pingMs)
    {
        var ct = _cts.Token;
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                await LanAsync.Sleep(pingMs, ct).ConfigureAwait(false);
                if (ct.IsCancellationRequested) return;
                // Pings go through the same queue, so they count toward Pending and wait behind
                // earlier messages.
                OfferText(PingText);
            }
        });
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    while (_outbox.Reader.TryRead(out var m))
                    {
                        // The null end marker stops the loop, and the finally then stops the ping
                        // loop and closes the link.
                        if (m is null) return;
                        await Link.SendTextAsync(m).ConfigureAwait(false);
                        // Pending is released only after the send finishes, so text still in
                        // flight counts as unsent for waiters.
                        Interlocked.Add(ref _pending, -m.Length);
                    }
                    // Returns false once Close has completed the channel and the queue is empty,
                    // and cancellation throws into the catch below.
                    if (!await _outbox.Reader.WaitToReadAsync(ct).ConfigureAwait(false)) return;
                }
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException) { /* peer gone */ }
            finally { Cancel(); Link.Close(); }
        });
    }

    public void Close() { _outbox.Writer.TryComplete(); Cancel(); Link.Close(); }

    /// <summary>
    /// Both Close and the writer's finally call this, and an already-disposed token source is
    /// ignored.
    /// </summary>
    private void Cancel() { try { _cts.Cancel(); } catch (ObjectDisposedException) { } }
}
