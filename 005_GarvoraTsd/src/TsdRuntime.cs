/*
 * Assembles one TSD station: it picks the local caches (injected, one shared SQLite file, or
 * in-memory if that file fails to open), opens the durable command store under the layout's tsd
 * folder, and wires journal, transport, sync engine and in-process wake scheduler together. The
 * session client receives an empty EngineBox before the engine exists, and the box is filled once
 * the store opens. If the store cannot open, Engine, Journal and Transport stay null and writes
 * fail. StartAsync starts the engine and, on its first call only, a network trigger; Dispose
 * releases the trigger and then every owned resource.
 */
using Garvora.Core.Platform;
using Garvora.Core.Session;
using Garvora.Sync;

namespace Garvora.Tsd;

/// <summary>
/// Une station TSD : câble <see cref="TsdSessionClient"/> + <see cref="TsdApi"/> +
/// le transport d'écritures + le moteur de reprise. Cycle de vie non-UI : démarré par
/// <see cref="StartAsync"/>, libéré par <see cref="Dispose"/>. Les opérations passent par la file
/// durable <see cref="CommandJournal"/> : persistées AVANT tout réseau, classifiées sur la réponse
/// serveur. La lecture reste en ligne — la file n’est jamais le cache de préchargement.
/// </summary>
public sealed class TsdRuntime : IDisposable
{
  /// <summary>
  /// Late-bound journal port: the session client must be built before the engine, so this box
  /// starts empty. While it is empty, SubmitAsync throws JournalWriteException, Record returns null
  /// and PendingAsync returns an empty list.
  /// </summary>
  private sealed class EngineBox : ITsdJournalPort
  {
    /// <summary>
    /// Volatile so that threads calling through the client see the engine assigned at the end of
    /// the constructor.
    /// </summary>
    private volatile SyncEngine? _engine;

    public SyncEngine? Engine { get => _engine; set => _engine = value; }

    public Task<CommandRecord> SubmitAsync(CommandRequest request)
      => (_engine ?? throw new JournalWriteException("journal unavailable", new InvalidOperationException("no engine")))
        .SubmitAsync(request);

    public CommandRecord? Record(string operationId)
      => _engine?.Journal.Get(operationId);

    public async Task<IReadOnlyList<CommandRecord>> PendingAsync(string entity)
    {
      // Copied once so the null check and the snapshot use the same engine instance.
      var engine = _engine;
      return engine is null
        ? []
        : [.. (await engine.Journal.SnapshotAsync().ConfigureAwait(false))
          .Where(r => r.Entity == entity)];
    }
  }

  /// <summary>Fichier de la file dans la station (dossier <c>tsd/</c>).</summary>
  public const string SyncFileName = "garvora_tsd_sync.db";

  // Holder process-wide : plusieurs écrans TSD partagent ce runtime.
  private static readonly object HolderLock = new();

  /// <summary>
  /// Set by the first Shared call; Dispose does not reset it.
  /// </summary>
  private static TsdRuntime? _shared;

  private readonly object _lock = new();
  /// <summary>
  /// Disposed in insertion order: SQLite cache store (if opened), scheduler, command store (if
  /// opened here).
  /// </summary>
  private readonly List<IDisposable> _owned = [];
  private readonly InProcessWakeScheduler _inProcess;
  private readonly INetworkSignals _network;
  /// <summary>
  /// Guards trigger creation so repeated StartAsync calls create only one NetworkTrigger.
  /// </summary>
  private bool _started;
  private NetworkTrigger? _trigger;

  public TsdRuntime(
    string surface,
    AppDataLayout layout,
    ISessionProviding sessions,
    Func<string> lang,
    string appVersion = "0",
    string? installationId = null,
    ISnapshotStore? snapshot = null,
    ILocalSessions? local = null,
    ICommandStore? commandStore = null,
    HttpClient? http = null,
    IReceiptSource? receipts = null,
    Func<string, string, string>? grant = null,
    IReadOnlyList<(string Entity, ICommandTransport Transport)>? extraTransports = null,
    INetworkSignals? network = null,
    Func<long>? clock = null)
  {
    Sessions = sessions;
    Layout = layout;
    _network = network ?? SystemNetworkSignals.Instance;
    StationId = installationId ?? SyncRuntime.LoadInstallationId(layout);
    Cloud = () => SyncRuntime.CloudOf(sessions.Brand);
    Auth = new SessionTsdAuth(sessions);
    Http = http;
    Api = new TsdApi(Auth, lang, http);

    // Stores locaux DÉCOUPLÉS de la file (injectables pour les suites TSD) ; en prod le SQLite
    // unifié fournit les DEUX interfaces (cache + sessions locales côté store) au même fichier .db.
    ISnapshotStore snap = snapshot ?? new MemorySnapshotStore();
    // Trailing underscore keeps it apart from the sessions parameter.
    ILocalSessions sessions_ = local ?? new MemoryLocalSessions();
    // SQLite is opened only when at least one cache is not injected. One file then serves both
    // interfaces. On failure, the message goes to StoreError and the missing cache falls back to
    // memory, so construction continues.
    if (snapshot is null || local is null)
    {
      SqliteTsdStore? sql = null;
      try
      {
        sql = SqliteTsdStore.Open(layout);
        _owned.Add(sql);
      }
      catch (Exception ex)
      {
        StoreError = ex.Message;
      }

      if (snapshot is null)
        snap = sql ?? (ISnapshotStore)new MemorySnapshotStore();
      if (local is null)
        sessions_ = sql ?? (ILocalSessions)new MemoryLocalSessions();
    }

    Snapshot = snap;
    Local = sessions_;

    _inProcess = new InProcessWakeScheduler(clock);
    _owned.Add(_inProcess);

    var box = new EngineBox();
    Client = new TsdSessionClient(box, sessions_, clock);

    // A failure here records OpenError and leaves store null, so the journal, transport and engine
    // below are never built.
    ICommandStore? store = commandStore;
    if (store is null)
    {
      try
      {
        // Gives layout.Root/tsd/garvora_tsd_sync.db; the folder is created first so the store can
        // create its file there.
        var path = Path.Combine(layout.Root, "tsd", SyncFileName);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var s = new SqliteCommandStore(path, clock);
        _owned.Add(s);
        store = s;
      }
      catch (Exception ex)
      {
        OpenError = ex.Message;
      }
    }

    if (store is not null)
    {
      var journal = new CommandJournal(
        store,
        new CommandDevice(StationId, surface, appVersion),
        () => SyncRuntime.ActorAsync(sessions, grant),
        clock: clock);

      var auth = Auth;
      var receiptSource = receipts ?? new OpsReceiptHttp(new SessionReceiptAuth(sessions));
      // Server answers for each command are forwarded to Client.OnAnswerAsync, which updates local
      // session state.
      var oplog = new TsdCommandTransport(
        auth,
        receiptSource,
        (cmd, ack) => Client.OnAnswerAsync(cmd, ack),
        http,
        clock);

      // With one or more extra entity transports, routing wraps them together with the oplog
      // transport; otherwise oplog is used directly.
      Transport = extraTransports is { Count: > 0 }
        ? new RoutedTransport(extraTransports, oplog)
        : (ICommandTransport)oplog;

      var engine = new SyncEngine(journal, Transport, _inProcess, clock: clock);
      // From here, client submissions through the box reach the engine instead of throwing.
      box.Engine = engine;

      var client = Client;
      // Each wake drains once. Drain errors are swallowed so the reconcile still runs.
      _inProcess.Bind(async () =>
      {
        try { await engine.DrainOnceAsync().ConfigureAwait(false); } catch (Exception) { }
        SafeReconcile(client);
      });

      // Every journal status change also reconciles the client.
      journal.StatusChanged += _ => SafeReconcile(client);

      Engine = engine;
    }
  }

  /// <summary>
  /// The first caller's factory builds the runtime; later factories are ignored and not invoked.
  /// </summary>
  public static TsdRuntime Shared(Func<TsdRuntime> create)
  {
    lock (HolderLock)
      return _shared ??= create();
  }

  public static TsdRuntime? Current
  {
    get
    {
      lock (HolderLock)
        return _shared;
    }
  }

  public ISessionProviding Sessions { get; }

  public AppDataLayout Layout { get; }

  public string StationId { get; }

  public Func<string> Cloud { get; }

  public ITsdAuth Auth { get; }

  public HttpClient? Http { get; }

  public TsdApi Api { get; }

  /// <summary>Cache de préchargement TSD.</summary>
  public ISnapshotStore Snapshot { get; }

  /// <summary>Sessions locales, hors file.</summary>
  public ILocalSessions Local { get; }

  public TsdSessionClient Client { get; }

  public SyncEngine? Engine { get; }

  public CommandJournal? Journal => Engine?.Journal;

  public ICommandTransport? Transport { get; }

  public string? OpenError { get; }

  public string? StoreError { get; }

  public INetworkSignals Network => _network;

  public async Task StartAsync()
  {
    // Without an engine there is nothing to start or watch.
    if (Engine is not { } engine)
      return;

    NetworkTrigger? trigger;
    var first = false;
    // Only one caller sees first = true. Every call still starts the engine and reconciles.
    lock (_lock)
    {
      first = !_started;
      _started = true;
    }

    try { await engine.StartAsync().ConfigureAwait(false); } catch (Exception) { }
    SafeReconcile(Client);
    if (!first)
      return;

    trigger = new NetworkTrigger(_network);
    lock (_lock) _trigger = trigger;
    // The task is discarded; OnNetworkAsync swallows exceptions so none go unobserved.
    trigger.Start(() => _ = OnNetworkAsync(engine));
  }

  private static async Task OnNetworkAsync(SyncEngine engine)
  {
    try { await engine.OnNetworkAvailableAsync().ConfigureAwait(false); } catch (Exception) { }
  }

  public void Kick()
    => _inProcess.Kick();

  public async Task OnIdentityChangedAsync()
  {
    if (Engine is null)
      return;

    try { await Engine.OnIdentityChangedAsync().ConfigureAwait(false); } catch (Exception) { }
  }

  public ValueTask<CacheIdentity> IdentityAsync(CancellationToken ct = default)
    => CacheIdentity.CurrentAsync(Sessions, ct);

  /// <summary>
  /// Passes the identity key plus ':' to the snapshot store and the bare key to the client. Any
  /// failure is ignored.
  /// </summary>
  public void PurgeForeign(CacheIdentity id)
  {
    try
    {
      Snapshot.PurgeExcept(id.Key() + ":");
      Client.Purge(id.Key());
    }
    catch (Exception) { /* cache opportuniste */ }
  }

  /// <summary>
  /// Without a journal, status reports one quarantined item carrying OpenError so the failed store
  /// is visible.
  /// </summary>
  public SyncStatus Status => Journal?.Status ?? new SyncStatus { Quarantined = 1, LastError = OpenError };

  /// <summary>
  /// Journal cannot change after construction, so add and remove reach the same instance. Without a
  /// journal, handlers are dropped.
  /// </summary>
  public event Action<SyncStatus>? StatusChanged
  {
    add
    {
      if (Journal is not null) Journal.StatusChanged += value;
    }
    remove
    {
      if (Journal is not null) Journal.StatusChanged -= value;
    }
  }

  /// <summary>Synchronisation TSD à venir/bloquée — jamais le cache de préchargement.</summary>
  public async Task<IReadOnlyList<SyncQueueItem>> QueueAsync()
  {
    // No journal, or a failed snapshot, yields an empty queue rather than an error.
    if (Journal is null)
      return [];

    try
    {
      return SyncQueueView.Items(await Journal.SnapshotAsync().ConfigureAwait(false));
    }
    catch (Exception)
    {
      return [];
    }
  }

  /// <summary>Acquittement opérateur vers la transition journal prévue.</summary>
  public async Task<bool> AcknowledgeAsync(SyncQueueItem item)
  {
    if (Journal is not { } j)
      return false;

    try
    {
      // Each queue kind maps to its own journal transition. Unknown kinds and exceptions give
      // false.
      return item.Kind switch
      {
        SyncQueueKind.Rejected => await j.AcknowledgeAsync(item.OperationId).ConfigureAwait(false),
        SyncQueueKind.Conflict => await j.ResolveConflictAsync(item.OperationId).ConfigureAwait(false),
        SyncQueueKind.Quarantined => await j.DiscardQuarantinedAsync(item.OperationId).ConfigureAwait(false),
        _ => false,
      };
    }
    catch (Exception)
    {
      return false;
    }
  }

  /// <summary>Soumission + attente bornée du verdict serveur sur un POST écriture ré-émissible.</summary>
  public Task<AwaitOutcome> PostAsync(
    TsdSessionClient.Who who,
    TsdLocalSession session,
    long timeoutMs = 20_000,
    bool withBase = true)
    => SubmitAndAwaitAsync(Client.PostRequest(who, session, withBase), timeoutMs);

  public async Task<AwaitOutcome> SubmitAndAwaitAsync(CommandRequest request, long timeoutMs = 20_000)
  {
    // Without an engine, no submission happens: the outcome is WriteFailed with OpenError, or
    // "journal" when that is null.
    if (Engine is not { } engine)
      return new AwaitOutcome.WriteFailed(OpenError ?? "journal");

    return await CommandAwait.SubmitAndAwaitAsync(engine, request, timeoutMs).ConfigureAwait(false);
  }

  /// <summary>
  /// The trigger is disposed under the lock that StartAsync uses to publish it, then the owned
  /// resources are disposed.
  /// </summary>
  public void Dispose()
  {
    lock (_lock)
      _trigger?.Dispose();

    foreach (var d in _owned)
      d.Dispose();
  }

  private static void SafeReconcile(TsdSessionClient client)
  {
    try { client.Reconcile(); } catch (Exception) { }
  }
}

/// <summary>
/// Port de journal TSD adossé à un <see cref="SyncEngine"/> existant.
/// </summary>
public sealed class EngineJournalPort(SyncEngine engine) : ITsdJournalPort
{
  /// <summary>
  /// Unlike EngineBox, this port needs its engine at construction and never throws for a missing
  /// one.
  /// </summary>
  private readonly SyncEngine _engine = engine;

  public Task<CommandRecord> SubmitAsync(CommandRequest request) => _engine.SubmitAsync(request);

  public CommandRecord? Record(string operationId) => _engine.Journal.Get(operationId);

  /// <summary>
  /// Same entity filter as EngineBox.PendingAsync, applied to a full journal snapshot.
  /// </summary>
  public async Task<IReadOnlyList<CommandRecord>> PendingAsync(string entity)
    => [.. (await _engine.Journal.SnapshotAsync().ConfigureAwait(false)).Where(r => r.Entity == entity)];
}
