/*
 * Runs the camera end to end. Start subscribes to preference and runtime events, launches the
 * pipeline, an alive heartbeat and a clip worker. Each pipeline run builds a device from the
 * factory and starts it with backoff. It then creates a segment recorder, an HTTPS server if a TLS
 * identity loads, an optional bridge registrar, a recording supervisor and a motion ticker, all
 * cancelled by one token linked to the service lifetime. Restarts pass through a one-slot gate
 * that stops the previous run first, and runtime observables carry state to the status JSON.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Camera.Bridge;
using Garvora.Camera.Clips;
using Garvora.Camera.Data;
using Garvora.Camera.Recorder;
using Garvora.Camera.Server;
using Garvora.Device.Bridge;

namespace Garvora.Camera;

/// The always-on camera heart: ties camera, segment recorder, authenticated server, and clip queue.
public sealed class CameraService : IAsyncDisposable {
  public string SegmentsDir { get; }
  public string ClipsDir { get; }

  readonly CameraPrefs _prefs;
  readonly CameraRuntime _rt;
  readonly CameraEnvironment _env;
  readonly Func<MjpegFrameBus, ICameraDevice> _deviceFactory;
  readonly string _cameraId;
  readonly LanCertWatch _watch;
  readonly ClipQueue _clipQueue;
  readonly ClipProtection _clipProtection;
  readonly ClipWorker.Cutter _cut;
  readonly ClipWorker.Uploader? _upload;
  /// <summary>
  /// Shared by every device the factory creates and by the HTTP server, and outlives pipeline
  /// restarts.
  /// </summary>
  readonly MjpegFrameBus _bus = new();
  readonly CancellationTokenSource _life = new();
  /// <summary>
  /// Serializes StartPipelineAsync and DisposeAsync so two pipeline runs never overlap.
  /// </summary>
  readonly SemaphoreSlim _pipelineGate = new(1, 1);
  readonly List<Task> _background = [];
  /// <summary>
  /// Linked to _life, so cancelling it ends only the current run while DisposeAsync cancelling
  /// _life ends everything.
  /// </summary>
  CancellationTokenSource? _pipeline;
  Task? _pipelineTask;
  ICameraDevice? _device;
  SegmentRecorder? _recorder;
  CameraHttpServer? _server;
  CameraTls.Identity? _tls;
  /// <summary>
  /// Consecutive failed device starts, kept across pipeline runs; it returns to 0 only after a
  /// started device survives GraceMs uncancelled.
  /// </summary>
  int _startAttempt;
  /// <summary>
  /// Last configuration given to the device; the supervisor rebinds only when a freshly read config
  /// differs from it.
  /// </summary>
  CaptureConfig? _applied;
  bool _started;

  public CameraService(CameraPrefs prefs, CameraRuntime runtime, CameraEnvironment env,
                       Func<MjpegFrameBus, ICameraDevice> deviceFactory, string cameraId,
                       ClipWorker.Cutter cut, ClipWorker.Uploader? upload = null, LanCertWatch? watch = null) {
    _prefs = prefs; _rt = runtime; _env = env; _deviceFactory = deviceFactory;
    _cameraId = cameraId; _cut = cut; _upload = upload; _watch = watch ?? LanCertWatch.Default;
    // Directories exist before the clip queue and protection are built over them.
    SegmentsDir = Path.Combine(env.DataDir, "segments"); ClipsDir = Path.Combine(env.DataDir, "clips");
    Directory.CreateDirectory(SegmentsDir); Directory.CreateDirectory(ClipsDir);
    _clipQueue = new ClipQueue(ClipsDir); _clipProtection = new ClipProtection(SegmentsDir);
  }

  public MjpegFrameBus FrameBus => _bus;
  public ICameraDevice? Device => _device;
  public const long GraceMs = 60_000;
  public const string TlsUnavailable = "Encrypted video server unavailable";

  /// <summary>
  /// Passed around as a delegate, so the recorder and clip worker see the current segment
  /// preference on each call.
  /// </summary>
  public long SegmentDurMs() => SegmentRecorder.DurMsFor(CameraSettingsWire.Seconds(_prefs.Segment));

  /// Subscribe to preference changes, start the pipeline and the bridge registrar + recording
  /// supervisor, then return. The pipeline owns its own cancellation token.
  public void Start() {
    // Start is one-shot; later calls do nothing.
    if (_started) return;
    _started = true;
    // Base for uptimeMs in StatusJson.
    _rt.ServiceStartMs.Value = _env.Now();
    _rt.RecordingRequested.Value = _prefs.RecordingOn;
    // OnBridgeChanged writes RestartRequested, whose Changed handler OnRestart is attached here.
    _rt.RestartRequested.Changed += OnRestart;
    _prefs.SettingsChanged += BumpConfig;
    _prefs.BridgeChanged += OnBridgeChanged;
    // Not awaited, so Start returns while the pipeline comes up.
    StartPipelineAsync();
    // Background tasks use the lifetime token, not the pipeline token, so they keep running across
    // restarts; DisposeAsync awaits them.
    _background.Add(Task.Run(() => AliveTicker(_life.Token)));
    _background.Add(Task.Run(() => new ClipWorker(SegmentsDir, ClipsDir, _clipQueue, _clipProtection, SegmentDurMs,
      _cut, _upload, _env.Now, _env.Log).RunAsync(_life.Token)));
  }

  void BumpConfig() => _rt.ConfigVersion.Update(v => v + 1);
  void OnRestart(long at) { _env.Log?.Invoke("full pipeline restart requested"); _ = StartPipelineAsync(); }
  void OnBridgeChanged() => _rt.RestartRequested.Value = _env.Now();

  public async Task StartPipelineAsync() {
    await _pipelineGate.WaitAsync().ConfigureAwait(false);
    try {
      // The old device and server are released before a new run claims them; callers of
      // StopPipelineAsync must hold the gate.
      await StopPipelineAsync().ConfigureAwait(false);
      var cts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
      _pipeline = cts;
      _pipelineTask = Task.Run(() => PipelineAsync(cts.Token));
    } finally { _pipelineGate.Release(); }
  }

  async Task StopPipelineAsync() {
    _pipeline?.Cancel();
    if (_pipelineTask != null) {
      // Faults from the old run are swallowed so a failed pipeline never blocks the restart.
      try { await _pipelineTask.ConfigureAwait(false); } catch { /* cancelled or device failure */ }
    }
    _pipeline?.Dispose(); _pipeline = null; _pipelineTask = null;
    // Server goes down before the device so no request reaches a disposed device.
    if (_server != null) { await _server.DisposeAsync().ConfigureAwait(false); _server = null; }
    if (_device != null) {
      try { await _device.StopAsync().ConfigureAwait(false); } catch { }
      await _device.DisposeAsync().ConfigureAwait(false);
      _device = null;
    }
    _rt.ServiceRunning.Value = false; _rt.HttpPort.Value = null;
    _rt.LiveAvailable.Value = false;
  }

  CaptureConfig ReadConfig() => new(_prefs.Lens, _prefs.DeviceId, _prefs.Quality, _prefs.Fps,
                                   _prefs.BitrateMode, _prefs.AudioOn && _env.MicrophoneAllowed());

  async Task PipelineAsync(CancellationToken ct) {
    var device = _deviceFactory(_bus);
    // Stored before starting so StopPipelineAsync disposes it even if start never succeeds.
    _device = device;
    var cfg = ReadConfig();

    // Startup with backoff: the retry loop persists until it succeeds, but the grace reset
    // is scheduled ONLY once start succeeds.
    while (!ct.IsCancellationRequested) {
      try {
        // Reread on every attempt so preference changes made during retries are used.
        cfg = ReadConfig();
        await device.StartAsync(cfg, ct).ConfigureAwait(false);
        _rt.LastError.Value = null; _rt.RetryingInMs.Value = null;
        break;
      } catch (OperationCanceledException) { return; }
      catch (Exception e) {
        var delay = RetryBackoff.DelayForAttempt(_startAttempt);
        _startAttempt++;
        _env.Log?.Invoke($"camera failed to start; retrying in {delay} ms (attempt {_startAttempt}): {e.Message}");
        _rt.LastError.Value = "Camera failed to start: " + e.Message;
        _rt.RetryingInMs.Value = delay;
        try { await Task.Delay(TimeSpan.FromMilliseconds(delay), ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        _rt.RetryingInMs.Value = null;
      }
    }
    if (ct.IsCancellationRequested) return;
    // If the run is cancelled within 60 s, the counter is not reset and the next run's backoff
    // continues from the higher attempt.
    _ = Task.Delay(TimeSpan.FromMilliseconds(GraceMs), ct)
             .ContinueWith(t => { if (!t.IsCanceled) _startAttempt = 0; },
                           TaskScheduler.Default);
    // Recorded so the supervisor does not immediately rebind to the config that just started.
    _applied = cfg;
    _rt.AvailableDevices.Value = device.Devices();
    _rt.LiveAvailable.Value = device.LiveAvailable;

    var recorder = new SegmentRecorder(device, _rt, SegmentsDir, _clipProtection, SegmentDurMs, _env.Now, _env.Log);
    _recorder = recorder;
    recorder.RecomputeBytesUsed();

    // Without a bridge fingerprint, TLS pairing is stripped from the proxy tokens.
    if (_prefs.BridgeConfig()?.Fingerprint == null)
      _prefs.UpdateProxyTokens(t => t.WithoutTlsPairing());  // nothing to pair without a relay
    // The identity is loaded once and kept across restarts; if loading fails it stays null and the
    // next run tries again.
    try { _tls ??= CameraTls.LoadOrCreate(_prefs.Secrets, log: _env.Log); }
    catch (Exception e) { _env.Log?.Invoke("camera TLS identity unavailable: " + e.Message); }
    // Without TLS no server starts, so HttpPort stays null and LastError explains why.
    if (_tls == null) { _rt.LastError.Value = TlsUnavailable; }
    else _server = CameraHttpServer.StartOnFreePort(_tls, _bus, SegmentsDir, Hooks(recorder), _env.Log);
    _rt.HttpPort.Value = _server?.Port;
    _rt.ServiceRunning.Value = true;

    var children = new List<Task>();
    // The registrar only runs when bridge settings exist; otherwise the bridge state is an
    // unpaired, offline registration.
    if (_prefs.BridgeConfig() != null) {
      var reg = new BridgeRegistrar(_prefs, _rt, _cameraId, () => _server?.Port, () => _tls?.Fingerprint,
                                   null, _watch, null, _env.Now, _env.Log);
      children.Add(Task.Run(() => reg.RunAsync(ct)));
    } else _rt.Bridge.Value = new CameraRuntime.Registration(Paired: false, Online: false,
                                                            LastRegisterMs: 0, Error: null, Video: null);

    children.Add(SuperviseRecording(recorder, ct));
    children.Add(MotionTicker(device, ct));
    // Cancellation is swallowed here; any other child fault propagates to the pipeline task, where
    // StopPipelineAsync swallows it.
    try { await Task.WhenAll(children).ConfigureAwait(false); }
    catch (OperationCanceledException) { } // cancellation is a clean shutdown, not an error
  }

  /// <summary>
  /// Each pass rebinds on config change, runs or pauses the recorder, waits for a change, then
  /// cancels and awaits that pass's recorder.
  /// </summary>
  async Task SuperviseRecording(SegmentRecorder rec, CancellationToken ct) {
    // Change signal: every request releases it; extra releases are drained after each wake-up.
    var signal = new SemaphoreSlim(0);
    // Discards the event value so one handler serves both the bool and int events.
    void Enqueue<T>(T _) => signal.Release();
    _rt.RecordingRequested.Changed += Enqueue<bool>;
    _rt.ConfigVersion.Changed += Enqueue<int>;
    try {
      while (!ct.IsCancellationRequested) {
        // Per-pass token, cancelled before the next pass so only one recorder run is active.
        using var run = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var cfg = ReadConfig();
        var device = _device;
        if (device is not null && cfg != _applied) {
          try { await device.RebindAsync(cfg, ct).ConfigureAwait(false); }
          catch (Exception e) when (e is not OperationCanceledException)
          { _env.Log?.Invoke("rebind failed: " + e.Message); }
          // Set even when rebind fails, so the same config is not retried until something changes
          // again.
          _applied = cfg; _rt.LiveAvailable.Value = device.LiveAvailable;
        }
        Task loop;
        if (_rt.RecordingRequested.Value) {
          var limit = CameraSettingsWire.Bytes(_prefs.Archive);
          _rt.LimitBytes.Value = limit;
          loop = rec.RunAsync(CameraSettingsWire.Seconds(_prefs.Segment), limit, _prefs.MotionMode, cfg.AudioOn, run.Token);
        } else {
          _rt.Recording.Value = false; _rt.CurrentSegmentStartMs.Value = null;
          rec.RecomputeBytesUsed();
          loop = Task.CompletedTask;  // paused: stays up, waiting for the next change/cancellation
        }
        // On pipeline cancellation this falls through, cancels the recorder run and the loop
        // exits.
        try { await signal.WaitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        while (signal.CurrentCount > 0) await signal.WaitAsync(CancellationToken.None).ConfigureAwait(false); // drain extras
        run.Cancel();
        try { await loop.ConfigureAwait(false); }
        catch (OperationCanceledException) { /* restart path */ }
      }
    } finally {
      // Detaches so a finished pipeline's semaphore is no longer released by later events.
      _rt.RecordingRequested.Changed -= Enqueue<bool>;
      _rt.ConfigVersion.Changed -= Enqueue<int>;
    }
  }

  async Task MotionTicker(ICameraDevice d, CancellationToken ct) {
    while (!ct.IsCancellationRequested) {
      // Copies the device's motion time into runtime state once a second.
      _rt.LastMotionMs.Value = d.LastMotionMs;
      try { await Task.Delay(1000, ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
    }
  }

  async Task AliveTicker(CancellationToken ct) {
    while (!ct.IsCancellationRequested) {
      // Heartbeat timestamp persisted to preferences every 30 s for the whole service lifetime.
      _prefs.LastAliveMs = _env.Now();
      try { await Task.Delay(30_000, ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
    }
  }

  /// The requested clip: queued, and its time range protected unless the queue is full.
  public ClipQueue.EnqueueResult AcceptClip(ClipRequest req) {
    var now = _env.Now();
    var result = _clipQueue.Enqueue(req, now);
    // A full queue rejects the clip and leaves its segment time range unprotected.
    if (result != ClipQueue.EnqueueResult.RejectedFull)
      _clipProtection.Protect(req.EventId, req.FromMs, req.ToMs, now);
    return result;
  }

  public int PendingClips => _clipQueue.PendingCount();

  /// <summary>
  /// Persists the choice and wakes the recording supervisor.
  /// </summary>
  public void SetRecording(bool on) { _prefs.RecordingOn = on; _rt.RecordingRequested.Value = on; }
  public void RequestRestart() => _rt.RestartRequested.Value = _env.Now();

  /// <summary>
  /// Delegates the HTTP server calls into this service; they read preferences and runtime state at
  /// call time.
  /// </summary>
  CameraServerHooks Hooks(SegmentRecorder rec) => new() {
    ProxyTokens = _prefs.ProxyTokens,
    Owner = () => new OwnerProof.Own(_cameraId, _prefs.InstallDeviceId(), _tls?.Fingerprint),
    RecordingsJson = rec.RecordingsJson,
    StatusJson = StatusJson,
    ConfigJson = () => CameraConfigCodec.FullJson(_prefs.Settings(), _prefs.RecordingOn),
    ApplyConfig = body => {
      var p = CameraConfigCodec.ParsePartial(body);
      _prefs.Apply(p);
      // Recording state changes only when the partial body includes it; the reply is the full
      // config after applying.
      if (p.RecordingOn is { } rec) _rt.RecordingRequested.Value = rec;
      return CameraConfigCodec.FullJson(_prefs.Settings(), _prefs.RecordingOn);
    },
    Restart = RequestRestart,
    LiveAvailable = () => _rt.LiveAvailable.Value,
    Clip = AcceptClip,
  };

  /// GET /status body. `estimatedArchiveHours` is computed.
  public string StatusJson() {
    var now = _env.Now();
    var s = _prefs.Settings();
    var start = _rt.ServiceStartMs.Value;
    var o = new JsonObject {
      ["recording"] = _rt.Recording.Value,
      ["liveAvailable"] = _rt.LiveAvailable.Value,
      ["bytesUsedBytes"] = _rt.BytesUsed.Value,
      ["limitBytes"] = _rt.LimitBytes.Value,
    };
    // -1 when no server is running.
    o["httpPort"] = _server?.Port ?? -1;
    o["appVersion"] = _env.AppVersion;
    // 0 until Start has set a start time.
    o["uptimeMs"] = start > 0 ? now - start : 0;
    o["batteryPct"] = _env.BatteryPct();
    o["wifiRssi"] = _env.WifiRssi();
    o["lastError"] = _rt.LastError.Value;
    o["retryingInMs"] = _rt.RetryingInMs.Value;
    o["segmentSeconds"] = CameraSettingsWire.Seconds(s.Segment);
    o["quality"] = CameraSettingsWire.Wire(s.Quality);
    o["archiveGib"] = CameraSettingsWire.Gib(s.Archive);
    o["lens"] = CameraSettingsWire.Wire(s.Lens);
    o["cameraName"] = s.Name;
    o["recordingOn"] = _prefs.RecordingOn;
    o["fps"] = CameraSettingsWire.Fps(s.Fps);
    o["bitrateMode"] = CameraSettingsWire.Wire(s.BitrateMode);
    o["motionMode"] = CameraSettingsWire.Wire(s.MotionMode);
    o["audioOn"] = s.AudioOn;
    // Null unless live view is available and motion was seen; with now 10_000 and motion at 7_500
    // it reports 2_500.
    o["lastMotionAgoMs"] = _rt.LiveAvailable.Value && _rt.LastMotionMs.Value is { } m ? now - m : (JsonNode?)null;
    o["estimatedArchiveHours"] = Formats.ArchiveHours(s);
    o["platform"] = "windows";
    return o.ToJsonString(Json.Compact);
  }

  public async ValueTask DisposeAsync() {
    _rt.RestartRequested.Changed -= OnRestart;
    _prefs.SettingsChanged -= BumpConfig; _prefs.BridgeChanged -= OnBridgeChanged;
    // Handlers are detached before cancelling so no restart starts during teardown, and taking the
    // gate waits out any in-flight start.
    _life.Cancel();
    await _pipelineGate.WaitAsync().ConfigureAwait(false);
    try { await StopPipelineAsync().ConfigureAwait(false); }
    finally { _pipelineGate.Release(); }
    // Background faults are ignored so shared resources are still released below.
    try { await Task.WhenAll(_background).ConfigureAwait(false); } catch { }
    _bus.Clear(); _rt.Reset(); _tls?.Dispose(); _life.Dispose();
  }
}
