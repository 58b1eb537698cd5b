/*
 * Queues outbound frames for one LAN peer and drains them to its secure link on a background
 * writer loop. Offer, OfferText, OfferFrame and TryOfferAll check byte and frame caps under the _q
 * lock before writing into an unbounded single-reader channel. StartWriter's loop sends each frame
 * with a stall timeout and then calls Dequeued, which returns the frame's cost and wakes
 * WaitBelowAsync callers whose limit is now met. A normal frame that does not fit marks the peer
 * overflowed and leads to Close on the thread pool, while an ephemeral frame is simply dropped.
 */
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;

namespace Garvora.Sync
{
    /// Per-link outbound queue. Receive paths may do durable SQLite work, so they
    /// must never await one receiver's send. Byte and frame caps are checked and the
    /// frame written to the channel under one lock, so no enqueue/dequeue race
    /// can overshoot either bound.
    internal sealed record LanOutboxLimits(long MaxBytes, int MaxFrames, long EphemeralBytes, long WriteStallMs)
    {
        /// <summary>
        /// Defaults are 8 MiB of queued cost, 4096 frames, a 2 MiB cap that applies to ephemeral
        /// frames, and a 10,000 ms write stall limit.
        /// </summary>
        public static readonly LanOutboxLimits Default = new(8L * 1024 * 1024, 4096, 2L * 1024 * 1024, 10_000);
    }

    internal sealed class LanOutFrame
    {
        internal const int Overhead = 96; // object, channel and bookkeeping conservatism
        public LanOutFrame(string text, bool ephemeral = false)
        {
            Text = text; Ephemeral = ephemeral; Cost = CostOf(text);
        }
        public string Text { get; }
        public bool Ephemeral { get; }
        public long Cost { get; }
        /// <summary>
        /// Cost is the larger of the UTF-16 size (two bytes per char) and the UTF-8 byte count,
        /// plus Overhead. For "abc" that is max(6, 3) + 96 = 102.
        /// </summary>
        internal static long CostOf(string text) => Math.Max(2L * text.Length,
            System.Text.Encoding.UTF8.GetByteCount(text)) + Overhead;

        /// <summary>
        /// Only "ping" and "kds.draft" frames are ephemeral; these are dropped when there is no
        /// room instead of overflowing the peer.
        /// </summary>
        internal static bool IsEphemeralKind(string kind) => kind == "ping" || kind == "kds.draft";
    }

    internal sealed class LanPeer
    {
        private static readonly string PingText = LanJson.Write(new JsonObject { ["t"] = "ping" });
        /// <summary>
        /// The channel itself is unbounded; the bounds come from _pending and _frames under _q.
        /// SingleReader matches the one writer loop started in StartWriter.
        /// </summary>
        private readonly System.Threading.Channels.Channel<LanOutFrame> _outbox =
            System.Threading.Channels.Channel.CreateUnbounded<LanOutFrame>(
                new System.Threading.Channels.UnboundedChannelOptions { SingleReader = true });
        private readonly CancellationTokenSource _cts = new();
        private readonly object _q = new();
        /// <summary>
        /// _pending is the summed Cost and _frames the count of queued frames. _overflowed stays
        /// set once reached, _closeQueued lets Close be queued only once, and _closed makes later
        /// WaitBelowAsync calls return false.
        /// </summary>
        private long _pending;
        private int _frames;
        private bool _overflowed;
        private int _closeQueued;
        private List<BelowWaiter>? _waiters;
        private bool _closed;
        private long _waitWakeups;

        public LanPeer(string nodeId, LanSecureLink link, int tier, LanIdent? ident = null,
                       bool isBridge = false, ILanAuth? auth = null, LanAdmission? level = null,
                       LanOutboxLimits? limits = null, OfflineGrant.Claims? claims = null)
        {
            NodeId = nodeId; Link = link; Tier = tier; Ident = ident; IsBridge = isBridge; Auth = auth;
            Level = level ?? LanAdmission.Full; Limits = limits ?? LanOutboxLimits.Default; Claims = claims;
        }
        /// <summary>The grant claims the peer presented at admission.</summary>
        public OfflineGrant.Claims? Claims { get; set; }
        /// <summary>Last completed push or pull with this peer (ms since epoch).</summary>
        public long LastExchangeAtMs { get; set; }
        public string NodeId { get; }
        public LanSecureLink Link { get; }
        public int Tier { get; }
        public LanIdent? Ident { get; set; }
        public bool IsBridge { get; set; }
        public ILanAuth? Auth { get; }
        public LanAdmission Level { get; set; }
        public LanOutboxLimits Limits { get; }
        public bool Syncing { get; set; }
        public long Pending { get { lock (_q) return _pending; } }
        public int PendingFrames { get { lock (_q) return _frames; } }
        public long PeakPending { get; private set; }
        public int PeakFrames { get; private set; }
        public long DroppedEphemeral { get; private set; }
        public bool Overflowed { get { lock (_q) return _overflowed; } }
        public bool WriteStalled { get; private set; }
        public bool IsClosed => _cts.IsCancellationRequested;

        /// <summary>
        /// The frame's "t" field decides whether it is treated as ephemeral.
        /// </summary>
        public bool Offer(JsonObject msg) =>
            OfferFrame(new LanOutFrame(LanJson.Write(msg), LanOutFrame.IsEphemeralKind(JsonText.Str(msg, "t"))));

        public bool OfferText(string text) => OfferFrame(new LanOutFrame(text, false));

        /// <summary>
        /// Returns false when the peer is already overflowed or closed, when an ephemeral frame is
        /// dropped, or when the channel refuses the write. Overflow runs after the lock is
        /// released.
        /// </summary>
        public bool OfferFrame(LanOutFrame f)
        {
            bool overflow = false;
            lock (_q) {
                if (_overflowed || _cts.IsCancellationRequested) return false;
                if (!FitsLocked(f.Cost, 1, f.Ephemeral, f.Cost)) {
                    if (f.Ephemeral) { DroppedEphemeral++; return false; }
                    _overflowed = true;
                    overflow = true;
                }
                else if (!EnqueueLocked(f)) return false;
            }
            if (overflow) Overflow();
            return !overflow;
        }

        /// <summary>Admit a set of frames only if the whole set fits. Durable repair paths
        /// must not fork one logical response across several TCP links because the first
        /// socket advertised more room than the rest of the result.</summary>
        public LanOfferResult TryOfferAll(IReadOnlyList<LanOutFrame> frames)
        {
            lock (_q) {
                if (_overflowed || _cts.IsCancellationRequested) return LanOfferResult.Closed;
                if (frames.Count == 0) return LanOfferResult.Accepted;
                long cost = 0, largest = 0;
                foreach (var f in frames) { cost += f.Cost; largest = Math.Max(largest, f.Cost); }
                // The whole set is checked as one unit, so either every frame is queued or NoRoom
                // is returned and nothing is queued.
                if (!FitsLocked(cost, frames.Count, false, largest)) return LanOfferResult.NoRoom;
                foreach (var f in frames) if (!EnqueueLocked(f)) return LanOfferResult.Closed;
                return LanOfferResult.Accepted;
            }
        }

        private bool FitsLocked(long cost, int frames, bool ephemeral, long largest)
        {
            if (_frames + frames > Limits.MaxFrames) return false;
            // When the queue is empty, the largest frame's cost is added to the cap so a single
            // oversized frame can still pass. With MaxBytes at 8 MiB, a 9 MiB frame on an empty
            // queue gives a cap of 17 MiB and fits; once another frame is queued, the cap is back
            // to 8 MiB.
            long cap = (ephemeral ? Limits.EphemeralBytes : Limits.MaxBytes) + (_frames == 0 ? largest : 0);
            return _pending + cost <= cap;
        }
        private bool EnqueueLocked(LanOutFrame f)
        {
            if (!_outbox.Writer.TryWrite(f)) return false;
            _pending += f.Cost; _frames++;
            PeakPending = Math.Max(PeakPending, _pending); PeakFrames = Math.Max(PeakFrames, _frames);
            return true;
        }
        /// <summary>
        /// Called by the writer loop after each send attempt. It releases every waiter whose Limit
        /// is at least the new _pending and completes them outside the lock, with false if the peer
        /// has been cancelled.
        /// </summary>
        private void Dequeued(LanOutFrame f)
        {
            List<BelowWaiter>? released = null;
            bool ok;
            lock (_q) {
                _pending -= f.Cost; _frames--;
                if (_waiters is { Count: > 0 }) {
                    // The loop runs backwards so RemoveAt does not shift entries that have not
                    // been checked yet.
                    for (int i = _waiters.Count - 1; i >= 0; i--)
                        if (_pending <= _waiters[i].Limit) { (released ??= new()).Add(_waiters[i]); _waiters.RemoveAt(i); }
                }
            }
            if (released is null) return;
            ok = !_cts.IsCancellationRequested;
            foreach (var waiter in released) waiter.TrySetResult(ok);
        }
        /// <summary>
        /// Sets _closed and fails every outstanding waiter, so repair responders stop waiting on a
        /// dead peer.
        /// </summary>
        private void ReleaseWaiters()
        {
            List<BelowWaiter>? waiters;
            lock (_q) { _closed = true; waiters = _waiters; _waiters = null; }
            if (waiters is null) return;
            foreach (var waiter in waiters) waiter.TrySetResult(false);
        }
        public long WaitWakeups => Interlocked.Read(ref _waitWakeups);
        private void Overflow()
        {
            // Complete this peer's private queue only. Do not close the socket here:
            // the receive loop may still need to write its already accepted receipt.
            // Close the same socket from the thread pool so a single slow peer cannot
            // serialize cleanup for the rest of the LAN.
            _outbox.Writer.TryComplete();
            // Only the first overflow queues Close, even if several threads get here.
            if (Interlocked.Exchange(ref _closeQueued, 1) != 0) return;
            ThreadPool.UnsafeQueueUserWorkItem(static p => p.Close(), this, false);
        }

        /// Wait until this peer's queue is at or below <paramref name="limit"/>. Used by
        /// durable repair responders so records are copied from SQLite only as socket
        /// capacity is actually available, without blocking the receive loop.
        public async Task<bool> WaitBelowAsync(long limit, long timeoutMs)
        {
            BelowWaiter? waiter;
            lock (_q) {
                if (_closed || _cts.IsCancellationRequested) return false;
                if (_pending <= limit) return true;
                waiter = new BelowWaiter(limit);
                (_waiters ??= new()).Add(waiter);
            }
            try {
                using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(Math.Max(1, timeoutMs)));
                using var reg = timeout.Token.UnsafeRegister(static s => ((BelowWaiter)s!).TrySetResult(false), waiter);
                if (await waiter.Task.ConfigureAwait(false)) return !_cts.IsCancellationRequested;
                // Timed out. A dequeue may have released us while the timer won.
                lock (_q) {
                    _waiters?.Remove(waiter);
                    return !_closed && !_cts.IsCancellationRequested && _pending <= limit;
                }
            } finally { Interlocked.Increment(ref _waitWakeups); }
        }
        /// <summary>
        /// A null entry marks the end of the queue. The writer returns when it reads it, after
        /// sending earlier frames. It bypasses the caps and is never passed to Dequeued.
        /// </summary>
        public void CloseAfterFlush() => _outbox.Writer.TryWrite(null!);

        /// <summary>
        /// Starts two tasks. The ping loop offers an ephemeral ping only when nothing is queued, so
        /// pings never add to a backlog. The writer loop drains frames and, on exit, cancels the
        /// peer and closes the link.
        /// </summary>
        public void StartWriter(long pingMs)
        {
            var ct = _cts.Token;
            var ping = new LanOutFrame(PingText, true);
            _ = Task.Run(async () => {
                while (!ct.IsCancellationRequested) {
                    await LanAsync.Sleep(pingMs, ct).ConfigureAwait(false);
                    if (ct.IsCancellationRequested) break;
                    if (PendingFrames == 0) OfferFrame(ping);
                }
            }, CancellationToken.None);

            _ = Task.Run(async () => {
                try {
                    while (true) {
                        // TryRead drains whatever is ready without awaiting. WaitToReadAsync
                        // returns false once the channel is completed and empty, which ends the
                        // loop.
                        while (_outbox.Reader.TryRead(out var m)) {
                            if (m is null) return;
                            try { if (!await SendWithinAsync(m, ct).ConfigureAwait(false)) return; }
                            finally { Dequeued(m); }
                        }
                        if (!await _outbox.Reader.WaitToReadAsync(ct).ConfigureAwait(false)) break;
                    }
                }
                catch (Exception ex) when (ex is IOException or OperationCanceledException or ChannelClosedException) { }
                finally { Cancel(); Link.Close(); }
            }, CancellationToken.None);
        }

        /// <summary>
        /// Returns false when the send does not finish within WriteStallMs; the writer loop then
        /// stops and the peer is closed. A send that completes synchronously skips the timer.
        /// </summary>
        private async Task<bool> SendWithinAsync(LanOutFrame m, CancellationToken ct)
        {
            var send = Link.SendTextAsync(m.Text);
            if (!send.IsCompleted) {
                using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var delay = Task.Delay(TimeSpan.FromMilliseconds(Math.Max(1, Limits.WriteStallMs)), stall.Token);
                if (await Task.WhenAny(send, delay).ConfigureAwait(false) != send) {
                    if (!ct.IsCancellationRequested) WriteStalled = true;
                    // The abandoned send's exception is read, so it is not left unobserved when
                    // the socket later faults.
                    _ = send.ContinueWith(static t => t.Exception, CancellationToken.None,
                        TaskContinuationOptions.ExecuteSynchronously,
                        TaskScheduler.Default);
                    return false;
                }
                // Cancels the pending delay once the send wins.
                await stall.CancelAsync().ConfigureAwait(false);
            }
            // Awaiting here passes any send exception on to the writer loop.
            await send.ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Completes the queue, cancels the token, fails waiters and closes the link.
        /// </summary>
        public void Close()
        {
            _outbox.Writer.TryComplete();
            Cancel();
            Link.Close();
        }

        private void Cancel()
        {
            try { _cts.Cancel(); } catch (ObjectDisposedException) { }
            ReleaseWaiters();
        }

        /// <summary>
        /// RunContinuationsAsynchronously keeps a WaitBelowAsync continuation from running inline
        /// on the writer thread when Dequeued completes the waiter.
        /// </summary>
        private sealed class BelowWaiter(long limit) : TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously)
        {
            public long Limit { get; } = limit;
        }
    }
}
