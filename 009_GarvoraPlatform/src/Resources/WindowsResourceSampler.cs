using System.Diagnostics;

using Garvora.Core.Resources;
using Garvora.Core.Support;

namespace Garvora.Platform.Resources;

/// <summary>Внутренний график для синхронных тестов: ожидание возможно подменить.</summary>
public interface IResourceSamplerClock
{
	/// <summary>Монотонное время, мс.</summary>
	public long NowMs { get; }

	/// <summary>Стенное время, мс.</summary>
	public long WallMs { get; }

	/// <summary>Ждёт первый из дескрипторов; индекс первого сработавшего, иначе <see cref="WaitHandle.WaitTimeout"/>.</summary>
	/// <param name="handles">Ждущие дескрипторы.</param>
	/// <param name="timeoutMs">Таймаут, мс.</param>
	public int Wait(WaitHandle[] handles, long timeoutMs);
}

/// <summary>Клок и ожидание обычной жизни.</summary>
public sealed class SystemResourceSamplerClock : IResourceSamplerClock
{
	/// <summary>Общий экземпляр.</summary>
	public static readonly SystemResourceSamplerClock Instance = new();

	/// <summary>
	/// This is static, so every default clock shares one monotonic origin.
	/// </summary>
	private static readonly Stopwatch Clock = Stopwatch.StartNew();

	/// <inheritdoc />
	public long NowMs => Clock.ElapsedMilliseconds;
	/// <inheritdoc />
	public long WallMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

	/// <inheritdoc />
	public int Wait(WaitHandle[] handles, long timeoutMs)
		=> WaitHandle.WaitAny(handles, (int)Math.Clamp(timeoutMs, 0, int.MaxValue));
}

/// <summary>Периодическая выборка: дешёвая половина на графике, дорогая — по событию.</summary>
/// <remarks>Тип накопителя зонд кэширует; после hotplug кэш сбрасывается и Storage опрашивается снова.
///
/// Пока ОС сообщает о нехватке RAM, ожидание укорачивается до повторной проверки; иначе сигнал ОС
/// о нехватке памяти будит выборку сам.</remarks>
public sealed class WindowsResourceSampler : IDisposable
{
	/// <summary>Период периодической составляющей.</summary>
	public static readonly TimeSpan DefaultPeriod = TimeSpan.FromSeconds(60);
	/// <summary>Окно схлопывания одного разгона, мс.</summary>
	public const int CoalesceMs = 150;
	/// <summary>Повтор рабочего циклического запроса, мс: иначе зазубренность из WaitAny.</summary>
	public const int LowRecheckMs = 10_000;
	/// <summary>Расхождение стенного и монотонного времени, после которого считается, что был сон, мс.</summary>
	public const long ResumeGapMs = 10_000;

	private readonly WindowsResourceProbe _probe;
	private readonly ICoreLog? _log;
	private readonly IResourceSamplerClock _clock;
	private readonly ResourceProfile _profile;
	private readonly ManualResetEvent _stop = new(false);
	private readonly AutoResetEvent _wake = new(false);
	private readonly object _lock = new();
	private readonly object _sampleGate = new();
	private readonly WaitHandle? _lowHandle;
	private int _kicked;
	private Thread? _thread;
	private WindowsRenderFacts _render = WindowsRenderFacts.Unknown;
	private bool _foreground = true;
	private bool _suspended;
	private long? _resumedAt;
	private long _lastMono;
	private long _lastWall;
	private long _samples;
	private long _periodic;
	private bool _lowActive;
	private WindowsResourceSample _last;
	private bool _disposed;

	/// <summary>Держит выборщик: зонд, журнал, клок и период; снимает первый снимок.</summary>
	/// <param name="probe">Зонд снимков.</param>
	/// <param name="log">Журнал для контура ресурсов; нет — без журнала.</param>
	/// <param name="period">Период периодической части; нет берётся дефолт.</param>
	/// <param name="clock">Источник времени и ожидания; нет — системное.</param>
	public WindowsResourceSampler(WindowsResourceProbe probe, ICoreLog? log = null,
		TimeSpan? period = null, IResourceSamplerClock? clock = null)
	{
		_probe = probe;
		_log = log;
		_clock = clock ?? SystemResourceSamplerClock.Instance;
		// A null, zero or negative period falls back to the default.
		Period = period > TimeSpan.Zero ? period.Value : DefaultPeriod;
		// The low-memory handle is optional. Without it the loop wakes only on kicks, stop and the
		// period.
		try { _lowHandle = probe.Source.LowMemoryHandle; }
		catch (Exception ex) when (ex is not OutOfMemoryException) { _lowHandle = null; }
		_lastMono = _clock.NowMs;
		_lastWall = _clock.WallMs;
		// The first sample is taken synchronously so Profile holds a snapshot before Start. It may
		// query Storage, which is why StartAsync builds the sampler on the thread pool.
		_last = _probe.Sample(_lastMono, _render, Lifecycle());
		_lowActive = _last.Facts.LowMemory == true;
		_samples = 1;
		_profile = new ResourceProfile(_last.Snapshot);
		Interlocked.Increment(ref _liveSamplers);
	}

	/// <summary>Собирает его вне UI-потока: состояние заряжается на первом снимке.</summary>
	/// <param name="probe">Зонд снимков.</param>
	/// <param name="log">Журнал для контура ресурсов; нет — без журнала.</param>
	/// <param name="period">Период периодической части; нет берётся дефолт.</param>
	/// <param name="clock">Источник времени и ожидания; нет — системное.</param>
	public static Task<WindowsResourceSampler> StartAsync(WindowsResourceProbe probe,
		ICoreLog? log = null, TimeSpan? period = null, IResourceSamplerClock? clock = null)
		=> System.Threading.Tasks.Task.Run(() => new WindowsResourceSampler(probe, log, period, clock).Start());

	/// <summary>Живых потоков выборщика; в тестах должна сходиться к 0.</summary>
	public static int LiveLoops => Volatile.Read(ref _liveLoops);
	/// <summary>Живых выборщиков.</summary>
	public static int LiveSamplers => Volatile.Read(ref _liveSamplers);
	private static int _liveLoops;
	private static int _liveSamplers;
	/// <summary>Период периодической части.</summary>
	public TimeSpan Period { get; }
	/// <summary>Абстрактный профиль ресурсов для потребителей.</summary>
	public IResourceProfile Profile => _profile;
	/// <summary>Держатель профиля; потребители берут абстракцию выше.</summary>
	public ResourceProfile Holder => _profile;
	/// <summary>Зонд снимков.</summary>
	public WindowsResourceProbe Probe => _probe;
	/// <summary>Последний снимок окружения со всеми фактами.</summary>
	public WindowsResourceSample Last
	{
		get { lock (_lock) return _last; }
	}

	/// <summary>Снимков всего.</summary>
	public long Samples => Interlocked.Read(ref _samples);
	/// <summary>Снимков с периодического тика.</summary>
	public long PeriodicSamples => Interlocked.Read(ref _periodic);

	/// <summary>Уведомляет после каждого снимка факты окружения.</summary>
	public event EventHandler<WindowsResourceSample>? Sampled;

	/// <summary>Запускает фоновый поток, если он ещё не запущен и выборщик не освобождён. Повторные вызовы возвращают <c>this</c>.</summary>
	public WindowsResourceSampler Start()
	{
		lock (_lock)
		{
			if (_disposed || _thread is not null) return this;
			_thread = new Thread(Run) { IsBackground = true, Name = "garvora-resources", Priority = ThreadPriority.BelowNormal };
			// The count goes up before Start so the loop's decrement cannot come first. It is
			// undone if the thread fails to start.
			Interlocked.Increment(ref _liveLoops);
			try { _thread.Start(); }
			catch
			{
				Interlocked.Decrement(ref _liveLoops);
				throw;
			}
		}
		return this;
	}

	/// <summary>Кормит снимок отрисовкой; при смене делает немедленный разгон.</summary>
	/// <param name="render">Ускорение отрисовки.</param>
	public void SetRender(WindowsRenderFacts render)
	{
		lock (_lock) { if (_render == render) return; _render = render; }
		Kick("render");
	}

	/// <summary>Фиксирует переднего или заднего плана; при смене делает немедленный разгон.</summary>
	/// <param name="foreground">Мы на переднем плане.</param>
	public void SetForeground(bool foreground)
	{
		lock (_lock) { if (_foreground == foreground) return; _foreground = foreground; }
		Kick("foreground");
	}

	/// <summary>Отмечает сон и пробуждение: сон входит, пробуждение запоминает момент резюме; оба делают разгон.</summary>
	/// <param name="entering">Мы засыпаем.</param>
	public void NotifySleep(bool entering)
	{
		lock (_lock)
		{
			_suspended = entering;
			if (!entering)
				_resumedAt = Math.Max(_clock.NowMs, _lastMono + 1);
		}
		Kick(entering ? "sleep" : "resume");
	}

	/// <summary>Разгон касание; hotplug дополнительно сбрасывает кэш киндов. Подрядные схлопываются.</summary>
	/// <param name="reason">Причина разгона.</param>
	public void Kick(string reason)
	{
		// Only "hotplug" clears the cached disk kinds.
		if (reason == "hotplug")
			_probe.ForgetDiskKinds();
		// The flag is set before the event, so the loop sees the kick even if it was already
		// awake. A Set after Dispose is ignored.
		Volatile.Write(ref _kicked, 1);
		try { _wake.Set(); }
		catch (ObjectDisposedException) { }
	}

	/// <summary>Снимок синхронно.</summary>
	public ResourceBudget SampleNow() => SampleCore(periodic: false);

	private ResourceBudget SampleCore(bool periodic)
	{
		WindowsResourceSample sample;
		ResourceBudget budget;
		// This serializes whole samples between SampleNow and the loop, so _lastMono and _last
		// advance in order. The probe runs outside _lock so the setters never wait on it.
		lock (_sampleGate)
		{
			long mono;
			WindowsRenderFacts render;
			WindowsLifecycle lifecycle;
			lock (_lock)
			{
				if (_disposed) return _profile.Current;
				mono = _clock.NowMs;
				long wall = _clock.WallMs;
				long periodMs = (long)Period.TotalMilliseconds;
				long monoDelta = mono - _lastMono;
				long wallDelta = wall - _lastWall;
				// A sleep is assumed when wall time outran monotonic time by more than max(10 s,
				// period/2), which is 30 s for a 60 s period. It is also assumed when a periodic
				// tick is late by more than 2.5 periods (150 s).
				if (wallDelta - monoDelta > Math.Max(ResumeGapMs, periodMs / 2)
					|| (periodic && monoDelta > periodMs * 5 / 2))
				{
					// A resume already recorded by NotifySleep after the previous sample is kept.
					if (_resumedAt is not { } resumedAt || resumedAt <= _lastMono)
						_resumedAt = Math.Max(mono, _lastMono + 1);
				}
				_lastMono = mono;
				_lastWall = wall;
				render = _render;
				lifecycle = Lifecycle();
			}
			sample = _probe.Sample(mono, render, lifecycle);
			lock (_lock)
			{
				_last = sample;
				_lowActive = sample.Facts.LowMemory == true;
			}
			budget = _profile.Publish(sample.Snapshot);
			Interlocked.Increment(ref _samples);
			if (periodic) Interlocked.Increment(ref _periodic);
		}
		// The event is raised outside both locks, on the thread that sampled.
		Sampled?.Invoke(this, sample);
		return budget;
	}

	private WindowsLifecycle Lifecycle() => new(_foreground, _suspended, _resumedAt);

	private void Run()
	{
		try
		{
			long periodMs = (long)Period.TotalMilliseconds;
			long deadline = _clock.NowMs + periodMs;
			// Index 0 is always stop and index 1 is wake. Index 2, the OS low-memory handle,
			// exists only in this array.
			WaitHandle[]? low = _lowHandle is { } lowDispatch ? [_stop, _wake, lowDispatch] : null;
			WaitHandle[] idle = [_stop, _wake];
			WaitHandle[] quiet = [_stop];
			while (!_stop.WaitOne(0))
			{
				try
				{
					bool weak;
					lock (_lock) weak = _lowActive;
					if (Volatile.Read(ref _kicked) == 0)
					{
						long remaining = deadline - _clock.NowMs;
						// Окно слабой памяти держит повтор, чтобы ОС не молчала весь период; разгоны
						// и выход расталкивают раньше.
						bool rechecking = weak && remaining > ResumeGapMs;
						if (rechecking) remaining = ResumeGapMs;
						if (remaining > 0)
						{
							// While memory is already low, the OS handle is left out and the
							// recheck timer decides instead.
							WaitHandle[] waited = low is not null && !weak ? low : idle;
							int which = _clock.Wait(waited, remaining);
							if (which == 0) break;
							if (which == 2) Volatile.Write(ref _kicked, 1);
							else if (which == WaitHandle.WaitTimeout && rechecking)
							{
								// Нехватка памяти прошла — снимаем сразу; иначе ждём следующего повтора.
								if (SafeLow() is not true)
									Volatile.Write(ref _kicked, 1);
								else continue;
							}
						}
					}
					if (_stop.WaitOne(0)) break;
					// The kick is consumed here and cleared again after the window, so kicks
					// during the window fold into this one sample.
					if (Interlocked.Exchange(ref _kicked, 0) == 1)
					{
						// Окно схлопывания: серия смены монитора или дока свертывается в одну выборку.
						if (_clock.Wait(quiet, CoalesceMs) == 0) break;
						Interlocked.Exchange(ref _kicked, 0);
						SampleCore(periodic: false);
					}
					else if (_clock.NowMs >= deadline)
					{
						SampleCore(periodic: true);
					}
					else continue;
				}
				catch (Exception ex) when (ex is not OutOfMemoryException and not ObjectDisposedException)
				{
					// Неудачный снимок не роняет график: следующий снимает очередной тик.
					_log?.Warn("resource", $"снимок ресурсов не снят: {ex.Message}");
				}
				// The deadline restarts after every sample, kicked or failed, so a kick pushes the
				// next periodic tick a full period out.
				deadline = _clock.NowMs + periodMs;
			}
		}
		catch (ObjectDisposedException) { }
		finally { Interlocked.Decrement(ref _liveLoops); }
	}

	private bool? SafeLow()
	{
		try { return _probe.Source.LowMemorySignaled(); }
		catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
	}

	/// <summary>Останавливает поток, освобождает профиль и дескрипторы синхронизации.</summary>
	public void Dispose()
	{
		Thread? thread;
		lock (_lock)
		{
			if (_disposed) return;
			_disposed = true;
			thread = _thread;
		}
		_stop.Set();
		// Разгон будит и дремлющий поток; иначе он досыпал бы полный период впустую.
		_wake.Set();
		// The join is skipped when Dispose runs on the sampler thread itself, such as from a
		// Sampled handler, and it waits at most 2 s.
		if (thread is not null && !ReferenceEquals(thread, Thread.CurrentThread))
			thread.Join(TimeSpan.FromSeconds(2));
		_profile.Dispose();
		// Handlers are dropped so a loop that is still finishing cannot reach them.
		Sampled = null;
		Interlocked.Decrement(ref _liveSamplers);
		// Поток ещё может ждать на дескрипторах: освобождаем их только после его выхода.
		if (thread is null || !thread.IsAlive)
		{
			_stop.Dispose();
			_wake.Dispose();
		}
	}
}
