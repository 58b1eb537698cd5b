using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Garvora.Platform.Power;

/// <summary>Держит компьютер и экран: пока хоть одно удержание открыто.</summary>
/// <remarks>Флаги SetThreadExecutionState живут на потоке, поэтому снятие уходит в контекст синхронизации,
/// на котором было взято первое удержание.</remarks>
[SupportedOSPlatform("windows")]
public static partial class KeepAwake
{
	[LibraryImport("kernel32.dll")]
	private static partial uint SetThreadExecutionState(uint esFlags);
	/// <summary>
	/// With the continuous flag, the state lasts until the next call. Calling with it alone clears
	/// the system and display flags.
	/// </summary>
	private const uint EsContinuous = 0x80000000;
	private const uint EsSystemRequired = 0x00000001;
	private const uint EsDisplayRequired = 0x00000002;

	private static readonly object Lock = new();
	private static readonly Dictionary<long, string> Holders = [];
	private static long _next;
	private static SynchronizationContext? _owner;
	private static ManualResetEventSlim? _awake;

	/// <summary>Есть ли хоть одно удержание.</summary>
	public static bool Active { get { lock (Lock) return Holders.Count > 0; } }

	/// <summary>Открытые удержания, чтобы было видно, кто держит.</summary>
	public static IReadOnlyList<string> Reasons { get { lock (Lock) return [.. Holders.Values]; } }

	/// <summary>Держит компьютер и экран, пока результат не освобождён.</summary>
	/// <param name="reason">Причина удержания.</param>
	public static IDisposable Hold(string reason)
	{
		long id;
		bool first;
		ManualResetEventSlim? awake = null;
		lock (Lock)
		{
			id = ++_next;
			first = Holders.Count == 0;
			Holders[id] = reason;
			// Only the first holder's context is remembered. It is null off a synchronization
			// context, and the flags are then set and cleared on a dedicated thread.
			if (first) _owner = SynchronizationContext.Current;
			if (first && _owner is null) _awake = awake = new ManualResetEventSlim();
		}
		// Only the first holder sets the flags, and this happens outside the lock.
		if (awake is not null) HoldOnThread(awake);
		else if (first) Set(EsContinuous | EsSystemRequired | EsDisplayRequired);
		return new Releaser(id);
	}

	private static void Release(long id)
	{
		// Снимать флаги нужно на потоке владельца: иначе SetThreadExecutionState сбросит не тот тред.
		SynchronizationContext? owner;
		ManualResetEventSlim? awake;
		lock (Lock)
		{
			// An unknown id is ignored, and any remaining holder keeps the flags.
			if (!Holders.Remove(id) || Holders.Count > 0) return;
			owner = _owner;
			_owner = null;
			awake = _awake;
			_awake = null;
		}
		if (awake is not null)
			awake.Set();
		else if (owner is not null && !ReferenceEquals(owner, SynchronizationContext.Current))
			owner.Post(_ => ClearIfIdle(), null);
		else
			ClearIfIdle();
	}

	private static void ClearIfIdle()
	{
		// Удержание могло успеть открыться между lock и Post: тогда снимать флаги нельзя.
		lock (Lock) { if (Holders.Count > 0) return; }
		Set(EsContinuous);
	}

	private static void Set(uint flags) => SetThreadExecutionState(flags);

	private static void HoldOnThread(ManualResetEventSlim release)
	{
		new Thread(() =>
		{
			Set(EsContinuous | EsSystemRequired | EsDisplayRequired);
			release.Wait();
			Set(EsContinuous);
		}) { IsBackground = true }.Start();
	}

	private sealed class Releaser(long id) : IDisposable
	{
		private long _id = id;
		private int _done;

		public void Dispose()
		{
			// A second Dispose releases nothing.
			if (Interlocked.Exchange(ref _done, 1) == 0) Release(_id);
		}
	}
}
