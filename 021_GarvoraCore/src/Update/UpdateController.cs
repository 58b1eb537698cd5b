using Garvora.Core.Support;

namespace Garvora.Core.Update;

/// <summary>
/// Состояние обновления, общее для касс и админки.
/// </summary>
/// <remarks>
/// Главное правило — <b>обновление не рвёт кассу</b>: пока касса занята, найденное
/// обновление ждёт (<see cref="UpdateStage.Waiting"/>), а предлагается только свободной кассе.
/// Отложить предложение можно через <see cref="Later"/>.
///
/// Держит один <see cref="UpdateRow"/> для настроек и один <see cref="UpdateState"/> для
/// всплывашки. Канал без проверки (<see cref="NoUpdateChannel"/>) обновлений не ищет, но
/// <see cref="Reconcile"/> для него работает так же.</remarks>
public sealed class UpdateController
{
	public const string LogCategory = "pos.update";

	private readonly IUpdateChannel _channel;
	private readonly UpdateAttemptNote? _note;
	private readonly ICoreLog _log;
	private readonly Func<DateTimeOffset> _now;
	private readonly DateTimeOffset _startedAt;
	private readonly string? _blocked;
	private readonly Lock _lock = new();

	private UpdateState _state = UpdateState.None;
	private UpdateRow _row;
	private UpdateFound? _found;
	// Найденная версия пришла из ручной проверки.
	private bool _manual;
	private string? _snoozedVersion;
	private DateTimeOffset? _snoozedAt;
	private string? _installed;
	private DateTimeOffset? _lastCheck;
	private bool _checking;
	private bool _installing;
	// Последнее решение Reconcile, записанное в журнал.
	private string? _lastDecision;

	public UpdateController(
		IUpdateChannel channel,
		string currentVersion,
		UpdateAttemptNote? note = null,
		ICoreLog? log = null,
		Func<DateTimeOffset>? now = null)
	{
		_channel = channel;
		CurrentVersion = AppVersion.Display(currentVersion);
		_note = note;
		_log = log ?? NullCoreLog.Instance;
		_now = now ?? (() => DateTimeOffset.UtcNow);
		_startedAt = _now();
		_row = new UpdateRow(UpdateRowStage.Idle, CurrentVersion);
		// Read once at start, so a version blocked at launch stays blocked for this controller's
		// whole life.
		_blocked = note?.Blocked(CurrentVersion);
		_log.Info(LogCategory,
			$"channel={channel.Tag} current={CurrentVersion}" +
			(channel.Checks
				? _blocked == null ? "" : $" blocked={_blocked} (не встала — сама не предлагается)"
				: " — проверка пропущена: этот канал обновляет не касса"));
	}

	/// <summary>Текущая версия в виде для показа.</summary>
	public string CurrentVersion { get; }

	/// <summary>Канал, для журнала и настроек.</summary>
	public string ChannelTag => _channel.Tag;

	/// <summary>
	/// Проверяет ли канал обновления вообще. <c>false</c> у <see cref="NoUpdateChannel"/>:
	/// обновлений он не ищет и установщика не ставит, но <see cref="Reconcile"/> и
	/// <see cref="Dismiss"/> для него работают так же.
	/// </summary>
	public bool Enabled => _channel.Checks;

	public UpdateState State { get { lock (_lock) return _state; } }
	public UpdateRow Row { get { lock (_lock) return _row; } }

	public event Action? Changed;
	public event Action? CloseRequested;

	/// <summary>Периодический шаг: проверить канал, если пора и контроллер ничем не занят,
	/// затем пересчитать состояние по тому, свободна ли касса.</summary>
	public async Task TickAsync(bool free, CancellationToken ct = default)
	{
		// The check runs only when it is due, but Reconcile runs on every tick. A till that
		// becomes free therefore gets the offer without a new check.
		if (Enabled && !Busy() && UpdateOfferPolicy.CheckDue(_startedAt, _lastCheck, _now()))
			await CheckAsync(manual: false, ct);
		Reconcile(free);
	}

	/// <summary>Ручная проверка из настроек: без ожидания и с ответом обратно в строку.</summary>
	public async Task CheckNowAsync(bool free, CancellationToken ct = default)
	{
		if (!Enabled || Busy()) return;
		await CheckAsync(manual: true, ct);
		Reconcile(free);
	}

	/// <summary>
	/// Взять решение с того, что касса видит сейчас. <paramref name="free"/> — касса ничем
	/// не занята.
	/// </summary>
	/// <remarks>Не перетирает полоску работы: ни скачивание или установку, которые идут прямо
	/// сейчас, ни итог ручной установки или ошибку.</remarks>
	public void Reconcile(bool free)
	{
		UpdateState next;
		string decision;
		lock (_lock)
		{
			// While the installer is held or a progress bar is showing, a tick must not replace
			// that bar with an offer or a wait.
			if (_installing || _state.Stage is UpdateStage.Downloading or UpdateStage.Installing) return;

			// After a successful install, only the restart prompt matters. Snoozed gives None, a
			// free till gives Installed, and a busy till gives Waiting.
			if (_installed is { } installed)
			{
				var snoozed = Snoozed(installed);
				next = snoozed
					? UpdateState.None
					: new UpdateState(free ? UpdateStage.Installed : UpdateStage.Waiting,
						installed);
				decision = snoozed ? $"restart-later {installed}"
					: free ? $"restart-offer {installed}" : $"restart-wait {installed}";
			}
			else
			{
				// Итог ручной установки или ошибку не перетирать.
				if (_state.Stage is UpdateStage.Manual or UpdateStage.Failed) return;

				var seen = UpdateOfferPolicy.Decide(new(
					CurrentVersion, _found?.Version, _blocked, _snoozedVersion, _snoozedAt, _now(), free,
					_manual));
				next = seen switch
				{
					UpdateOfferDecision.Offer =>
						new UpdateState(UpdateStage.Offered, _found!.Version, _found.SizeBytes),
					UpdateOfferDecision.Wait =>
						new UpdateState(UpdateStage.Waiting, _found!.Version, _found.SizeBytes),
					_ => UpdateState.None,
				};
				// For example, an Offer for version 2.4.1 gives "offer 2.4.1". With nothing found,
				// it gives "none", which is remembered but never logged.
				decision = (_found is null ? "none" : $"{seen.ToString().ToLowerInvariant()} {_found.Version}");
			}
		}

		// В журнал — только смена решения, иначе каждый шаг повторял бы одну и ту же строку.
		if (decision != _lastDecision)
		{
			_lastDecision = decision;
			if (decision != "none")
				_log.Info(LogCategory, $"decision={decision} current={CurrentVersion} channel={_channel.Tag}");
		}

		Set(next);
	}

	/// <summary>«Позже»: на время отложить предложение этой версии. Во время скачивания и
	/// установки не действует.</summary>
	public void Later()
	{
		lock (_lock)
		{
			if (_state.Stage is UpdateStage.Downloading or UpdateStage.Installing) return;
			// The snooze applies to what staff are looking at: first the installed version waiting
			// for a restart, then the found version, then whatever the popup shows.
			_snoozedVersion = _installed ?? _found?.Version ?? _state.Version;
			_snoozedAt = _now();
			// The snoozed version no longer counts as coming from a manual check.
			_manual = false;
		}
		_log.Info(LogCategory, $"later {_snoozedVersion}");
		Set(UpdateState.None);
	}

	/// <summary>Скачать и поставить обнаруженную версию. Ничего не делает без неё или пока
	/// установщик уже в руках.</summary>
	public async Task InstallAsync(Func<bool> free, CancellationToken ct = default)
	{
		UpdateFound found;
		lock (_lock)
		{
			// The flag is tested and set under one lock, so a second call returns at once while
			// the first still holds the installer.
			if (_installing || _found is null) return;
			found = _found;
			_installing = true;
		}

		try
		{
			// The till is asked again here because it may have become busy since the offer was
			// shown.
			if (!free())
			{
				_log.Info(LogCategory, $"install {found.Version}: касса занята — ждём");
				Set(new(UpdateStage.Waiting, found.Version, found.SizeBytes));
				return;
			}

			_log.Info(LogCategory, $"install {found.Version} channel={_channel.Tag} current={CurrentVersion}");
			Set(new(UpdateStage.Downloading, found.Version, found.SizeBytes, Progress: 0));
			// The attempt is recorded before the channel runs. If the app closes during the
			// install, the note is kept.
			_note?.RecordAttempt(found.Version, _now());

			var progress = new Reporter(this, found);
			UpdateInstallResult result;
			try
			{
				result = await _channel.InstallAsync(found, progress, ct);
			}
			catch (OperationCanceledException)
			{
				// Cancelling returns to the offer so staff can start again.
				result = new(UpdateInstallOutcome.Cancelled);
			}
			catch (Exception e)
			{
				_log.Warn(LogCategory, $"install: {e.Message}");
				// Any other exception counts as an installer failure, which keeps the attempt
				// note.
				result = UpdateInstallResult.Fail(UpdateFailure.Installer);
			}

			// The note is kept only when closing for the installer or when the installer itself
			// failed. Every other outcome clears it.
			if (result.Outcome != UpdateInstallOutcome.Closing &&
			    !(result.Outcome == UpdateInstallOutcome.Failed && result.Failure == UpdateFailure.Installer))
				_note?.Clear();

			_log.Info(LogCategory,
				$"install {found.Version} → {result.Outcome.ToString().ToLowerInvariant()}" +
				(result.Failure == UpdateFailure.None ? "" : $" ({result.Failure.ToString().ToLowerInvariant()})"));

			switch (result.Outcome)
			{
				case UpdateInstallOutcome.Closing:
					// A progress of 1 keeps the bar full while the host is asked to close.
					Set(new(UpdateStage.Installing, found.Version, found.SizeBytes, 1));
					CloseRequested?.Invoke();
					break;

				case UpdateInstallOutcome.Installed:
					// Setting _installed switches Reconcile to the restart prompt. Clearing _found
					// stops the same version from being offered again.
					lock (_lock) { _installed = found.Version; _found = null; }
					Set(new(UpdateStage.Installed, found.Version));
					break;

				case UpdateInstallOutcome.SystemHandled:
					lock (_lock) _found = null;
					Set(UpdateState.None);
					break;

				case UpdateInstallOutcome.Manual:
					// The command text travels in Command. Reconcile leaves Manual and Failed
					// untouched until Later or Dismiss.
					Set(new(UpdateStage.Manual, found.Version, found.SizeBytes, Command: result.Command));
					break;

				case UpdateInstallOutcome.Cancelled:
					Set(new(UpdateStage.Offered, found.Version, found.SizeBytes));
					break;

				default:
					Set(new(UpdateStage.Failed, found.Version, found.SizeBytes, 0, result.Failure));
					break;
			}
		}
		finally
		{
			// This runs on every path, including the early return for a busy till.
			lock (_lock) _installing = false;
		}
	}

	/// <summary>«Закрыть» на результате — то же, что <see cref="Later"/>.</summary>
	public void Dismiss() => Later();

	private bool Busy()
	{
		lock (_lock)
			return _checking || _installing;
	}

	/// <summary>
	/// A snooze covers only the same version and lasts SnoozeFor from _snoozedAt. A different
	/// version is not held back by it.
	/// </summary>
	private bool Snoozed(string version) =>
		_snoozedVersion is { } v && _snoozedAt is { } at &&
		AppVersion.Same(v, version) && _now() - at < UpdateOfferPolicy.SnoozeFor;

	private async Task CheckAsync(bool manual, CancellationToken ct)
	{
		lock (_lock)
		{
			// Two callers can both pass Busy. This test-and-set lets only one of them check.
			if (_checking) return;
			_checking = true;
		}

		// Only a manual check shows Checking in the row. Timer checks update the row silently.
		if (manual) SetRow(new(UpdateRowStage.Checking, CurrentVersion));

		UpdateCheckResult check;
		try
		{
			// Cancellation through ct propagates. Any other failure, including a cancellation not
			// caused by ct, becomes Unavailable.
			check = await _channel.CheckAsync(CurrentVersion, ct);
		}
		catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
		{
			_log.Warn(LogCategory, $"check: {e.Message}");
			check = UpdateCheckResult.Unavailable;
		}
		finally
		{
			// Stamped even after a failure, so CheckDue decides when an unreachable channel is
			// tried again.
			lock (_lock) { _checking = false; _lastCheck = _now(); }
		}

		// An answer that is not newer than the current version falls through and clears _found.
		if (check.Outcome == UpdateCheckOutcome.Newer && check.Found is { } found &&
			AppVersion.IsNewer(found.Version, CurrentVersion))
		{
			var fresh = false;
			lock (_lock)
			{
				// В журнал — только впервые увиденная версия.
				fresh = _found is null || !AppVersion.Same(_found.Version, found.Version);
				_found = found;
				if (manual) _manual = true;
			}
			if (fresh)
				_log.Info(LogCategory,
					$"found {found.Version} current={CurrentVersion} channel={_channel.Tag}{(manual ? " (вручную)" : "")}");
			SetRow(new(UpdateRowStage.Available, CurrentVersion, found.Version, found.SizeBytes));
			return;
		}

		// Канал не ответил: ранее найденную версию не забываем.
		if (check.Outcome == UpdateCheckOutcome.Unavailable)
		{
			_log.Info(LogCategory, $"check: источник недоступен channel={_channel.Tag}");
			var pending = _found;
			SetRow(pending is null
				? new(UpdateRowStage.Idle, CurrentVersion)
				: new(UpdateRowStage.Available, CurrentVersion, pending.Version, pending.SizeBytes));
			return;
		}

		// The channel reported no newer version, so the pending one is forgotten. A manual check
		// shows UpToDate.
		lock (_lock) _found = null;
		if (manual) _log.Info(LogCategory, $"check: последняя версия {CurrentVersion} channel={_channel.Tag}");
		SetRow(new(manual ? UpdateRowStage.UpToDate : UpdateRowStage.Idle, CurrentVersion));
	}

	private sealed class Reporter(UpdateController owner, UpdateFound found) : IProgress<double>
	{
		private int _lastPercent = -1;

		public void Report(double value)
		{
			// Values are clamped and rounded to whole percents, so 0.4267 becomes 43. Repeats are
			// dropped, so Changed fires at most 101 times per download.
			var percent = (int)Math.Round(Math.Clamp(value, 0, 1) * 100);
			if (percent == _lastPercent) return;
			_lastPercent = percent;

			// Progress arriving after the outcome is set must not bring back the download bar.
			lock (owner._lock)
				if (owner._state.Stage is not (UpdateStage.Downloading or UpdateStage.Installing))
					return;

			// Reaching 100% switches the stage to Installing.
			owner.Set(new(percent >= 100 ? UpdateStage.Installing : UpdateStage.Downloading,
				found.Version, found.SizeBytes, percent / 100d));
		}
	}

	private void Set(UpdateState next)
	{
		// Changed fires only when the record actually changes, and it fires outside the lock.
		lock (_lock)
			if (_state == next) return;
			else _state = next;
		Changed?.Invoke();
	}

	private void SetRow(UpdateRow next)
	{
		lock (_lock)
			if (_row == next) return;
			else _row = next;
		Changed?.Invoke();
	}
}
