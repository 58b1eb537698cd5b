/*
 * Drives a handheld terminal shell without any UI. It tracks the sign-in and warehouse phase, the
 * current screen, the menu built from snapshot metadata, local sessions, the sync queue and
 * network state, and raises PropertyChanged when any of these changes. StartAsync must run first:
 * it starts the runtime, subscribes to journal, session-client, network and unclaimed-scan events,
 * then loads. Those handlers are routed through OnUi onto the synchronization context captured at
 * construction. LoadAsync resolves the identity and the warehouse, EnterAsync switches to Ready,
 * and RefreshAsync pulls the snapshot and sessions from the server. Dispose runs each recorded
 * unsubscribe action and detaches the hub.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using Garvora.Sync;
using Garvora.Scan;
using Garvora.Scan.Classify;

namespace Garvora.Tsd.Shell;

/// <summary>
/// Čistá logika shellu (bez vizuálu): stav, navigace obrazovek, hlavní menu.
///
/// Všechen stav projevující se v UI je observable (`INotifyPropertyChanged`).
/// </summary>
public sealed class TsdShellController : INotifyPropertyChanged, IDisposable
{
	/// <summary>Min. mezera mezi dvěma skeny téhož kódu.</summary>
	public const long ScanDedupMs = 1500;

	/// <summary>
	/// Holds the last chosen warehouse as JSON, keyed per identity by PrefKey.
	/// </summary>
	private readonly ITsdShellPrefs _prefs;
	/// <summary>
	/// Context of the constructing thread; when null, event handlers run on whatever thread raised
	/// them.
	/// </summary>
	private readonly SynchronizationContext? _ui;
	/// <summary>
	/// Last loaded identity, compared in LoadAsync to detect that a different user signed in.
	/// </summary>
	private CacheIdentity? _identity;
	/// <summary>
	/// Makes a second StartAsync act as a foreground refresh instead of subscribing the handlers
	/// twice.
	/// </summary>
	private bool _started;
	/// <summary>
	/// Once set, OnUi drops handlers that are still posted or arrive late.
	/// </summary>
	private bool _disposed;

	/// <summary>
	/// One removal action per handler attached in StartAsync; Dispose runs them all.
	/// </summary>
	private readonly List<Action> _unsubscribe = new();

	/// <summary>
	/// Stays Loading until LoadAsync decides on a phase.
	/// </summary>
	private TsdPhase _phase = new TsdPhase.Loading();
	private TsdScreen _screen = TsdScreen.HomeValue;
	private SnapshotMeta? _meta;
	private IReadOnlyList<TsdMenu.Item> _menu = [];
	private IReadOnlyList<TsdLocalSession> _sessions = [];
	private bool _syncing;
	private SyncStatus _queue = new();
	private IReadOnlyList<SyncQueueItem> _failed = [];
	private bool _online;
	private TsdShellNotice? _notice;
	private TsdTaskLink? _pendingTask;
	private bool _textInputActive;

	public TsdShellController(TsdRuntime runtime, TsdHost host, string locale, OperationRegistry registry, ITsdShellPrefs? prefs = null)
	{
		Runtime = runtime;
		Host = host;
		Locale = locale;
		Registry = registry;
		// Without injected prefs, file-backed prefs inside the runtime layout are used.
		_prefs = prefs ?? FileTsdShellPrefs.In(runtime.Layout);
		// Construct on the UI thread so that runtime and hub events are posted back to it.
		_ui = SynchronizationContext.Current;
		// Initial value, so OnNetworkAsync can detect the offline-to-online transition.
		_online = runtime.Network.IsAvailable;
		// The hub gets ScanDedupMs, the minimum gap between two scans of the same code.
		Hub = new ScanHub(ScanDedupMs, runtime.StationId, null);
	}

	public TsdRuntime Runtime { get; }
	public TsdHost Host { get; }
	public string Locale { get; }
	public OperationRegistry Registry { get; }
	public ScanHub Hub { get; }

	public event PropertyChangedEventHandler? PropertyChanged;
	public event Action<TsdScanEventClass>? ScanFeedback;

	// === Stav ===

	public TsdPhase Phase { get => _phase; private set => Set(ref _phase, value); }
	public TsdScreen Screen { get => _screen; private set => Set(ref _screen, value); }
	public SnapshotMeta? Meta { get => _meta; private set => Set(ref _meta, value); }
	public IReadOnlyList<TsdMenu.Item> Menu { get => _menu; private set => Set(ref _menu, value); }
	public IReadOnlyList<TsdLocalSession> Sessions { get => _sessions; private set => Set(ref _sessions, value); }
	public bool Syncing { get => _syncing; private set => Set(ref _syncing, value); }
	public bool Online { get => _online; private set => Set(ref _online, value); }
	public SyncStatus Queue { get => _queue; private set => Set(ref _queue, value); }
	public IReadOnlyList<SyncQueueItem> Failed { get => _failed; private set => Set(ref _failed, value); }
	public TsdShellNotice? Notice { get => _notice; private set => Set(ref _notice, value); }
	/// <summary>Nabídnutý seznam úkolů; panel úkolů si ho převezme.</summary>
	public TsdTaskLink? PendingTask { get => _pendingTask; private set => Set(ref _pendingTask, value); }

	/// <summary>Formulář s aktivním textovým polem; controller to jen publikuje.</summary>
	public bool TextInputActive { get => _textInputActive; set => Set(ref _textInputActive, value); }

	/// <summary>
	/// These three are derived from Phase and are null unless the phase is Ready; Set raises their
	/// change notifications whenever Phase changes.
	/// </summary>
	public TsdWarehouse? Warehouse => (Phase as TsdPhase.Ready)?.Warehouse;
	public TsdSessionClient.Who? Who => (Phase as TsdPhase.Ready)?.Who;
	public string? Scope => (Phase as TsdPhase.Ready)?.Scope;

	/// <summary>Server nepovolil žádnou operaci.</summary>
	public bool NoOperationsAllowed => Meta is { } m && !TsdMenu.AnyAllowedByServer(m.Operations);

	/// <summary>Zda je registrovaný panel s daným id.</summary>
	public bool HasPanel(string id) => Registry.Panel(id) is not null;

	// === Start + reakce ===

	public async Task StartAsync()
	{
		// A repeated call is treated as a return to the foreground.
		if (_started)
		{
			await ForegroundAsync();
			return;
		}

		// Set before the first await, so a call made while starting does not subscribe again.
		_started = true;
		await Runtime.StartAsync();

		var journal = Runtime.Journal;

		if (journal is not null)
		{
			// The async result is discarded; OnUi makes sure the queue state changes on the UI
			// context.
			void OnStatus(SyncStatus s) => OnUi(() => _ = OnQueueAsync(s));

			journal.StatusChanged += OnStatus;
			_unsubscribe.Add(() => journal.StatusChanged -= OnStatus);
		}

		void OnSessionsChanged(string _) => OnUi(ReloadSessions);

		Runtime.Client.Changed += OnSessionsChanged;
		_unsubscribe.Add(() => Runtime.Client.Changed -= OnSessionsChanged);

		void OnNetworkChanged() => OnUi(() => _ = OnNetworkAsync());

		Runtime.Network.Changed += OnNetworkChanged;
		_unsubscribe.Add(() => Runtime.Network.Changed -= OnNetworkChanged);

		void OnUnclaimed(Scan.ScanEvent e) => OnUi(() => _ = HandleMenuScanAsync(e));

		Hub.Unclaimed += OnUnclaimed;
		_unsubscribe.Add(() => Hub.Unclaimed -= OnUnclaimed);

		// Queue and Failed are filled from the current runtime status before loading.
		await OnQueueAsync(Runtime.Status);
		await LoadAsync();
	}

	/// <summary>Návrat aplikace do popředí → obnov.</summary>
	public async Task ForegroundAsync()
	{
		// Ready only refreshes; any other phase, such as SignedOut or Failed, reloads from
		// identity onwards.
		Runtime.Kick();

		if (Phase is TsdPhase.Ready)
		{
			await RefreshAsync();
		}
		else
		{
			await LoadAsync();
		}
	}

	// === Vstup ===

	public async Task LoadAsync()
	{
		// Shown while the identity is resolved.
		Phase = new TsdPhase.Loading();

		var id = await Runtime.IdentityAsync();

		if (id is null)
		{
			Phase = new TsdPhase.SignedOut();
			return;
		}

		// On the first load there is no previous identity, so the runtime is notified only on a
		// real switch, before the new identity is stored.
		if (_identity is { } prev && prev != id) { await Runtime.OnIdentityChangedAsync(); }

		_identity = id;
		Runtime.PurgeForeign(id);

		var saved = SavedWarehouse(id);
		var savedMeta = saved is null ? null : Runtime.Snapshot.Meta(SnapshotScope.Of(id, saved));

		// Poslední sklad rovnou; seznam skladů ho pak jen ověří.
		if (saved is not null && savedMeta is not null)
		{
			// Passing false skips the refresh here; the confirming branch of the switch below
			// enters again with a sync.
			await EnterAsync(id, saved, false);
		}

		// Case order matters. With saved id A: list [A, B] re-enters A with a sync; list [B]
		// enters B; list [B, C] asks the user to pick. An empty list gives NoAccess even if A was
		// already entered offline.
		switch (await Runtime.Api.WarehousesAsync())
		{
		case TsdApiResult<IReadOnlyList<TsdWarehouse>>.Ok ok when ok.Value.Count == 0:
			Phase = new TsdPhase.NoAccess("no_warehouses");
			break;
		case TsdApiResult<IReadOnlyList<TsdWarehouse>>.Ok ok
			when saved is not null && ok.Value.FirstOrDefault(w => w.Id == saved.Id) is { } kept:
			await EnterAsync(id, kept, true);
			break;
		case TsdApiResult<IReadOnlyList<TsdWarehouse>>.Ok ok when ok.Value.Count == 1:
			await EnterAsync(id, ok.Value[0], true);
			break;
		case TsdApiResult<IReadOnlyList<TsdWarehouse>>.Ok ok:
			Phase = new TsdPhase.PickWarehouse(ok.Value);
			break;
		case TsdApiResult<IReadOnlyList<TsdWarehouse>>.Failed fail:
			Phase = new TsdPhase.NoAccess(fail.Code);
			break;
		// A network failure keeps the offline Ready phase when cached meta exists; otherwise the
		// load fails.
		case TsdApiResult<IReadOnlyList<TsdWarehouse>>.Network:
			if (savedMeta is null) { Phase = new TsdPhase.Failed(true); }
			break;
		// Any other result type signs the user out.
		default:
			Phase = new TsdPhase.SignedOut();
			break;
		}
	}

	/// <summary>Změna skladu.</summary>
	public async Task ChangeWarehouseAsync()
	{
		// A non-Ok result leaves the phase unchanged.
		if (await Runtime.Api.WarehousesAsync() is TsdApiResult<IReadOnlyList<TsdWarehouse>>.Ok ok)
		{
			if (ok.Value.Count == 0)
			{
				Phase = new TsdPhase.NoAccess("no_warehouses");
				return;
			}

			Phase = new TsdPhase.PickWarehouse(ok.Value);
		}
	}

	public async Task PickWarehouseAsync(TsdWarehouse w)
	{
		// Does nothing before an identity has been loaded.
		if (_identity is not { } id) { return; }

		await EnterAsync(id, w, true);
	}

	/// <summary>Uloží zvolený sklad pod klíčem identity a přepne do stavu Ready.</summary>
	private async Task EnterAsync(CacheIdentity id, TsdWarehouse w, bool sync)
	{
		// The key is "wh:" plus the identity key, so each identity remembers its own warehouse;
		// SavedWarehouse reads it back.
		_prefs.Set(PrefKey(id), w.ToJson().ToJsonString());

		var scope = SnapshotScope.Of(id, w);
		var who = new TsdSessionClient.Who(id.Key(null), id.OwnerId, id.Sub, Runtime.StationId, w.Id, w.LocationId);

		Meta = Runtime.Snapshot.Meta(scope);
		// Phase must be set before RebuildMenu and ReloadSessions, because they read Warehouse and
		// Who from it.
		Phase = new TsdPhase.Ready(w, who, scope);
		Screen = TsdScreen.HomeValue;
		RebuildMenu();
		ReloadSessions();

		if (sync)
		{
			await RefreshAsync();
		}
	}

	/// <summary>Stáhne snapshot skladu a seznam relací ze serveru.</summary>
	public async Task RefreshAsync()
	{
		// Only one refresh runs at a time; a concurrent call returns immediately.
		if (Phase is not TsdPhase.Ready ready || Syncing) { return; }

		Syncing = true;

		try
		{
			// Only unauthorized and forbidden results change the phase; any other outcome falls
			// through and the cached data is used.
			switch (await new SnapshotSync(Runtime.Snapshot, Runtime.Api, null, 64).SyncAsync(ready.Scope, ready.Warehouse.Id))
			{
			case TsdApiResult<SnapshotSync.Report>.Unauthorized:
				Phase = new TsdPhase.SignedOut();
				break;
			case TsdApiResult<SnapshotSync.Report>.Failed { Code: "forbidden" or "scope_forbidden" } f:
				Phase = new TsdPhase.NoAccess(f.Code);
				break;
			default:
				break;
			}

			// Meta and the menu are reloaded and sessions fetched with the captured ready state,
			// even if the phase has just changed.
			Meta = Runtime.Snapshot.Meta(ready.Scope);
			RebuildMenu();

			if (await Runtime.Api.SessionsAsync(ready.Warehouse.Id, null) is TsdApiResult<IReadOnlyList<TsdSessionSummary>>.Ok loaded)
			{
				foreach (var s in loaded.Value)
				{
					// Zavřenou si pamatuj jen tehdy, když už ji lokálně znáš.
					if (!TsdSessionStatuses.IsClosed(s.Status) || Runtime.Client.Session(ready.Who, s.Id) is not null)
					{
						Runtime.Client.Remember(ready.Who, s);
					}
				}
			}

			ReloadSessions();
		}
		finally
		{
			// Cleared in finally, so an exception does not block later refreshes.
			Syncing = false;
		}
	}

	// =============================================================
	// Navigace
	// =============================================================

	public void OpenOperation(TsdOperationKind kind, string? sessionId = null)
	{
		// Operation kinds the registry does not have are ignored.
		if (Registry[kind] is null) { return; }
		Screen = new TsdScreen.Operation(kind, sessionId);
	}

	public void OpenPanel(string id)
	{
		if (Registry.Panel(id) is not null) { Screen = new TsdScreen.Panel(id); }
	}

	public void OpenScannerCheck() => Screen = new TsdScreen.ScannerCheck();

	public void Home()
	{
		Screen = TsdScreen.HomeValue;
		// The refresh is not awaited, so Home returns at once.
		RefreshAsync();
	}

	/// <summary>Pokračování podle <c>Kind</c> (relace bez druhu se neotevře).</summary>
	public void ContinueSession(TsdLocalSession s)
	{
		if (s.KindValue is { } kind) { OpenOperation(kind, s.Id); }
	}

	/// <summary>
	/// Otevře relaci podle id. Neznámá lokální relace se přitáhne ze serveru a od té chvíle je známá.
	/// </summary>
	public async Task<bool> JoinSessionAsync(string sessionId)
	{
		if (Phase is not TsdPhase.Ready ready) { return false; }

		// A known local session with a kind opens without a server call; one without a kind falls
		// through to the server lookup.
		if (Runtime.Client.Session(ready.Who, sessionId) is { KindValue: { } kind })
		{
			OpenOperation(kind, sessionId);
			return true;
		}

		if (await Runtime.Api.SessionAsync(ready.Warehouse.Id, sessionId, false) is TsdApiResult<TsdSessionSummary>.Ok one)
		{
			Runtime.Client.Remember(ready.Who, one.Value);
			OpenOperation(one.Value.Kind, sessionId);
			return true;
		}

		// Reported as an unknown code; HandleMenuScanAsync maps the false result to NotFound
		// feedback.
		Notice = new TsdShellNotice(TsdShellNoticeKind.UnknownCode, TsdContract.SessionLabel(sessionId));
		return false;
	}

	/// <summary>
	/// Sken na hlavním menu: kód relace → otevřít relaci; kód seznamu úkolů → nabídnout úkol;
	/// cokoli jiného → upozornění.
	/// </summary>
	public async Task HandleMenuScanAsync(Scan.ScanEvent e)
	{
		// Scans are handled only on Home in the Ready phase; anywhere else they are ignored
		// without feedback.
		if (Phase is not TsdPhase.Ready ready || Screen is not TsdScreen.Home) { return; }

		// Classification options come from the snapshot settings; Meta may be null.
		var scan = e.Classify(CodeResolver.OptionsFor(Meta?.Settings, null));

		switch (scan)
		{
		case { Kind: ScanKind.ArupSession, SessionId: { } sessionId }:
			Feedback(await JoinSessionAsync(sessionId)
				? TsdScanEventClass.Ok
				: TsdScanEventClass.NotFound
			);
			break;

		case { Kind: ScanKind.ArupTaskList, TaskId: { } taskId }:
			OfferTask(new TsdTaskLink(ready.Warehouse.Id, taskId));
			Feedback(TsdScanEventClass.Ok);
			break;

		case { Kind: ScanKind.Malformed }:
			Notice = new TsdShellNotice(TsdShellNoticeKind.BadScan, null);
			Feedback(TsdScanEventClass.NotFound);
			break;

		default:
			Notice = new TsdShellNotice(TsdShellNoticeKind.NotProductCode, null);
			Feedback(TsdScanEventClass.NotFound);
			break;
		}
	}

	public void OfferTask(TsdTaskLink link)
	{
		PendingTask = link;
		OpenPanel("tasks");
	}

	/// <summary>
	/// Read and clear, so the task panel takes the link only once.
	/// </summary>
	public TsdTaskLink? ConsumeTaskLink()
	{
		var link = PendingTask;

		PendingTask = null;

		return link;
	}

	public void DismissNotice() => Notice = null;

	// =============================================================
	// Kontexty operací
	// =============================================================

	public TsdOperationContext? Context(TsdOperationKind kind, string? sessionId = null)
	{
		if (Phase is not TsdPhase.Ready ready) { return null; }

		// Meta and Online are passed as delegates, so the operation reads current values; the
		// other members are fixed when the context is created.
		return new TsdOperationContext
		{
			Kind = kind,
			SessionId = sessionId,
			Who = ready.Who,
			Runtime = Runtime,
			Warehouse = ready.Warehouse,
			Scope = ready.Scope,
			Meta = () => Meta,
			Hub = Hub,
			Online = () => Online,
			Locale = Locale,
			Registry = Registry,
			Feedback = Feedback,
			SetTextInputActive = v => TextInputActive = v,
			OpenSession = (k, id) => OpenOperation(k, id),
			Close = Home,
			OpenOperation = k => OpenOperation(k),
			OpenPanel = OpenPanel,
		};
	}

	/// <summary>
	/// Panels get a PriceCheck context; the home and scanner-check screens get none.
	/// </summary>
	public TsdOperationContext? CurrentContext() => Screen switch
	{
		TsdScreen.Operation op => Context(op.Kind, op.SessionId),
		TsdScreen.Panel => Context(TsdOperationKind.PriceCheck),
		_ => null,
	};

	// =============================================================
	// Fronta a síť
	// =============================================================

	private async Task OnQueueAsync(SyncStatus s)
	{
		Queue = s;

		// With no failures the list is cleared without asking the runtime for items.
		if (s.Failed == 0)
		{
			Failed = [];
			return;
		}

		var items = await Runtime.QueueAsync();

		// Only rejected, conflicting and quarantined items are shown as failed.
		Failed = items
			.Where(i => i.Kind is SyncQueueKind.Rejected or SyncQueueKind.Conflict or SyncQueueKind.Quarantined)
			.ToList();
	}

	public async Task AcknowledgeAsync(SyncQueueItem item)
	{
		// Quarantined items cannot be acknowledged here and stay in Failed.
		if (item.Kind == SyncQueueKind.Quarantined) { return; }

		await Runtime.AcknowledgeAsync(item);
		await OnQueueAsync(Runtime.Status);
	}

	public async Task RetryAsync()
	{
		Runtime.Kick();
		await RefreshAsync();
	}

	private async Task OnNetworkAsync()
	{
		// The menu is rebuilt on every change, because Online is one of its inputs; a refresh
		// happens only when the device goes from offline to online.
		var was = Online;

		Online = Runtime.Network.IsAvailable;
		RebuildMenu();

		if (Online && !was)
		{
			Runtime.Kick();
			await RefreshAsync();
		}
	}

	private void RebuildMenu()
	{
		// The country from the snapshot meta wins over the phase warehouse's country; without meta
		// the menu is empty.
		Menu = Meta is { } m
			? TsdMenu.Build(new TsdMenu.Input(
				m.Operations,
				m.Warehouse?.Country ?? Warehouse?.Country,
				Host.Vertical,
				Registry.Installed,
				Online))
			: [];

		// NoOperationsAllowed depends on Meta but is not set through Set, so its change is raised
		// here.
		OnChanged(nameof(NoOperationsAllowed));
	}

	private void ReloadSessions()
	{
		if (Who is not { } who)
		{
			Sessions = [];
			return;
		}

		// Closed sessions are hidden. Own sessions come first, then newest first: own sessions
		// created at 5 and 9 and another user's at 12 are ordered 9, 5, 12.
		Sessions = Runtime.Client.Sessions(who)
			.Where(s => !TsdSessionStatuses.IsClosed(s.StatusValue))
			.OrderByDescending(s => s.Mine)
			.ThenByDescending(s => s.CreatedAtMs)
			.ToList();
	}

	private void Feedback(TsdScanEventClass c) => ScanFeedback?.Invoke(c);

	private static string PrefKey(CacheIdentity id) => "wh:" + id.Key(null);

	private TsdWarehouse? SavedWarehouse(CacheIdentity id) =>
		TsdWarehouse.Parse(TsdJson.ParseObject(_prefs.Get(PrefKey(id))));

	private void OnUi(Action a)
	{
		if (_disposed) { return; }

		// Runs inline when no context was captured or the caller is already on it; otherwise Post
		// queues the action.
		if (_ui is null || SynchronizationContext.Current == _ui)
		{
			a();
			return;
		}

		_ui.Post(_ => a(), null);
	}

	private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
	{
		// An equal value raises no notification.
		if (EqualityComparer<T>.Default.Equals(field, value)) { return; }

		field = value;
		OnChanged(name);

		// The derived Warehouse, Who and Scope properties get their own notifications.
		if (name == nameof(Phase))
		{
			OnChanged(nameof(Warehouse));
			OnChanged(nameof(Who));
			OnChanged(nameof(Scope));
		}
	}

	private void OnChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

	public void Dispose()
	{
		// Set first, so handlers still posted to the UI context are dropped by OnUi.
		_disposed = true;

		foreach (var unsubscribe in _unsubscribe)
		{
			unsubscribe();
		}

		_unsubscribe.Clear();
		Hub.DetachAll();
	}
}
