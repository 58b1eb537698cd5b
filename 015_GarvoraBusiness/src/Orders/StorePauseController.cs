using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Business.Orders;

/// <summary>One location's slice of the switch, as the app needs it. `Pending` covers an optimistic flip
/// and its in-flight call. `Failure` keeps the last-known state and offers a retry.</summary>
public sealed record PauseEntry
{
	public StorePauseState State { get; init; } = StorePauseState.OpenState;
	public bool Pending { get; init; }
	public bool Known { get; init; }
	public PauseFailure? Failure { get; init; }
	public PauseMode? FailedAction { get; init; }
	public PauseRequest? Retry { get; init; }
	/// <summary>8s undo window: the request that restores the previous state.</summary>
	public PauseRequest? Undo { get; init; }
	public long UndoUntilMs { get; init; }
}

/// <summary>Engine behind the store pause switch: reads and writes pause state through
/// <see cref="IStorePauseApi"/>. Optimistic-first: the flip shows at once, the call settles it, and a
/// failure restores the last-known state with a retry offer.</summary>
public sealed class StorePauseController
{
	private IStorePauseApi api;
	public const long UndoMs = 8000;
	private readonly TimeProvider _clock;
	private readonly Lock _lock = new();
	private Dictionary<string, PauseEntry> _entries = new();

	public event Action? Changed;

	public StorePauseController(IStorePauseApi api, TimeProvider? clock = null)
	{
		this.api = api;
		_clock = clock ?? TimeProvider.System;
	}

	public IReadOnlyDictionary<string, PauseEntry> Entries { get { lock (_lock) return new Dictionary<string, PauseEntry>(_entries); } }
	private DateTimeOffset Now => _clock.GetUtcNow();

	private void Edit(string lid, Func<PauseEntry, PauseEntry> f)
	{
		// A missing entry starts from a blank PauseEntry, which is Open and not Known. Changed
		// fires after the lock is released, so handlers run without holding it.
		lock (_lock) _entries[lid] = f(_entries.TryGetValue(lid, out PauseEntry? e) ? e : new PauseEntry());
		Changed?.Invoke();
	}

	/// <summary>(Re)read authoritative state for the given locations; a pending local change wins the race.</summary>
	public async Task RefreshAsync(IReadOnlyCollection<string> ids, CancellationToken ct = default)
	{
		HashSet<string> keep = ids.ToHashSet();
		// Locations no longer listed are dropped along with their undo and retry offers.
		lock (_lock) _entries = _entries.Where(kv => keep.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
		Changed?.Invoke();
		await Task.WhenAll(keep.Select(async lid =>
		{
			// A read never overwrites a pending flip. The check is repeated after the read,
			// because a flip can start while the read is in flight.
			lock (_lock) { if (_entries.TryGetValue(lid, out PauseEntry? e) && e.Pending) return; }
			// Cancellation propagates. Any other read error leaves the last-known state in place.
			try
			{
				StorePauseState st = await api.ReadAsync(lid, ct).ConfigureAwait(false);
				Edit(lid, e => e.Pending ? e : e with { State = st, Known = true });
			}
			catch (Exception ex) when (ex is not OperationCanceledException) { /* keep last known */ }
		})).ConfigureAwait(false);
	}

	/// <summary>Optimistic set: the flip shows at once and settles with the server; on failure the
	/// last-known state comes back with a retry.</summary>
	public async Task ApplyAsync(PauseRequest req, CancellationToken ct = default)
	{
		DateTimeOffset now = Now;
		PauseRequest? undo;
		StorePauseState prev;
		lock (_lock)
		{
			// Captured before the optimistic flip, so a failure restores it and undo targets it.
			if (_entries.TryGetValue(req.LocationId, out PauseEntry? e3)) prev = e3.State; else prev = StorePauseState.OpenState;
		}
		// When no pause was active before, undo goes back to Open.
		undo = StorePauseCodec.RestoreRequest(req.LocationId, prev, now) ?? StorePauseCodec.ResumeRequest(req.LocationId);
		Edit(req.LocationId, x => x with
		{
			State = StorePauseCodec.Optimistic(req, now),
			Pending = true,
			Failure = null, FailedAction = null, Retry = null,
			Undo = undo,
			UndoUntilMs = undo is not null ? now.ToUnixTimeMilliseconds() + UndoMs : 0,
		});
		try
		{
			StorePauseState st = await api.SetAsync(req, ct).ConfigureAwait(false);
			// The server's answer replaces the optimistic state.
			Edit(req.LocationId, x => x with { State = st, Pending = false, Known = true });
		}
		catch (Exception e)
		{
			// Cancellation lands here too and is classified by FailureOf. The undo offer is
			// withdrawn and the request is kept for retry.
			Edit(req.LocationId, x => x with
			{
				State = prev, Pending = false, Undo = null, UndoUntilMs = 0,
				Failure = StorePauseCodec.FailureOf(e), FailedAction = req.Mode, Retry = req,
			});
		}
	}

	public Task ResumeAsync(string locationId, CancellationToken ct = default) => ApplyAsync(StorePauseCodec.ResumeRequest(locationId), ct);

	/// <summary>Reverse the last change within the 8s window.</summary>
	public Task UndoAsync(string locationId, CancellationToken ct = default)
	{
		PauseEntry? e; lock (_lock) _entries.TryGetValue(locationId, out e);
		PauseRequest? back = e?.Undo;
		if (back is null) return Task.CompletedTask;
		// The offer is cleared even when the window has passed, so a late tap only removes it.
		Edit(locationId, x => x with { Undo = null, UndoUntilMs = 0 });
		// Example: a change made at t ms can be undone until t + 8000 ms.
		if (Now.ToUnixTimeMilliseconds() > e!.UndoUntilMs) return Task.CompletedTask;
		// The undo is an ordinary apply, so it gets its own undo offer pointing back.
		return ApplyAsync(back, ct);
	}

	public Task RetryAsync(string locationId, CancellationToken ct = default)
	{
		PauseEntry? e; lock (_lock) _entries.TryGetValue(locationId, out e);
		PauseRequest? r = e?.Retry;
		return r is null ? Task.CompletedTask : ApplyAsync(r, ct);
	}

	public void DismissFailure(string locationId) => Edit(locationId, x => x with { Failure = null, FailedAction = null, Retry = null });
	public void DropUndo(string locationId) => Edit(locationId, x => x with { Undo = null, UndoUntilMs = 0 });
}
