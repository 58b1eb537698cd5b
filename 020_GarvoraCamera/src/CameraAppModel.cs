using Garvora.Camera.Data;
using Garvora.Camera.Recorder;
using Garvora.Camera.Viewer;
using Garvora.Device;
using Garvora.Device.Bridge;

namespace Garvora.Camera;

/// <summary>The app's observable state (plan sec 8): the only stateful
/// holder. Every surface reads and reacts through <see cref="StateCell{T}"/>.</summary>
public sealed class CameraAppModel : IDisposable
{
    private readonly CameraPrefs _prefs;
    private readonly CameraRuntime _rt;
    private readonly BridgeViewerClient _viewerClient;
    private readonly LanPairFlow<BridgeConfig> _pair;

    /// <summary>Creates the model from the stored preferences.</summary>
    /// <param name="prefs">Persisted preferences.</param>
    /// <param name="runtime">The shared recorder runtime.</param>
    /// <param name="watch">The watched cert pin, or null for the default.</param>
    /// <param name="pairing">The pairing client, or null for a new one.</param>
    /// <param name="viewer">The viewer client, or null for a new one.</param>
    /// <param name="probe">Optional LAN probe.</param>
    public CameraAppModel(
        CameraPrefs prefs,
        CameraRuntime runtime,
        LanCertWatch? watch = null,
        BridgePairingClient? pairing = null,
        BridgeViewerClient? viewer = null,
        Func<string, int, Task<LanProbe>>? probe = null)
    {
        _prefs = prefs;
        _rt = runtime;
        Watch = watch ?? LanCertWatch.Default;
        _viewerClient = viewer
            ?? new BridgeViewerClient(b => b.Client(TimeSpan.FromSeconds(10), Watch));
        var pairingClient = pairing ?? new BridgePairingClient(null);
        Mode = new(prefs.Mode);
        Bridge = new(prefs.BridgeConfig());
        PairSkipped = new(prefs.PairSkipped);
        SignInSkipped = new(prefs.SignInSkipped);
        Settings = new(prefs.Settings());
        // Both prefs events reload the draft, so a remote settings apply replaces any local
        // quick-adjust edits in the Settings cell; Dispose removes the same two handlers.
        _prefs.SettingsChanged += ReloadSettings;
        _prefs.Applied += ReloadSettings;
        _pair = new(
            get: () => Bridge.Value,
            fpOf: b => b.Fingerprint,
            store: cfg => { _prefs.SetBridgeConfig(cfg); Bridge.Value = cfg; Repairing.Value = false; },
            pair: (host, port, pin, fp) =>
                pairingClient.PairAsync(host, port, pin, fp, _prefs.InstallDeviceId(), _prefs.CameraName),
            probe: probe,
            watch: Watch);
    }

    /// <summary>The chosen mode, or null (startup gate; plan sec 9).</summary>
    public StateCell<AppMode?> Mode { get; }

    /// <summary>The bridge config, or null while unpaired.</summary>
    public StateCell<BridgeConfig?> Bridge { get; }

    /// <summary>Owner pairing progress.</summary>
    public StateCell<LanPairState> Pair => _pair.State;

    /// <summary>True while re-running pairing after a changed identity.</summary>
    public StateCell<bool> Repairing { get; } = new(false);

    /// <summary>Owner skipped pairing for this install.</summary>
    public StateCell<bool> PairSkipped { get; }

    /// <summary>True once cloud sign-in succeeds for this app.</summary>
    public StateCell<bool> SignedIn { get; } = new(false);

    /// <summary>True while the cloud sign-in page is open.</summary>
    public StateCell<bool> SigningIn { get; } = new(false);

    /// <summary>Sign-in skipped for this install.</summary>
    public StateCell<bool> SignInSkipped { get; }

    /// <summary>The quick-adjust draft shown by the camera screen.</summary>
    public StateCell<CameraSettings> Settings { get; }

    /// <summary>Hot-path identity of the running recorder.</summary>
    public CameraRuntime Runtime => _rt;

    /// <summary>The preference store.</summary>
    public CameraPrefs Prefs => _prefs;

    /// <summary>The watched cert pin (shared with the transport) for the
    /// live banner's signal.</summary>
    public LanCertWatch Watch { get; }

    /// <summary>The owner dashboard state (plan sec 12): the accessible
    /// camera list, the loading flag and the last error.</summary>
    public StateCell<ViewerState> Viewer { get; } = new(new ViewerState(false, null, null));

    /// <summary>The recording segments of the selected camera.</summary>
    public StateCell<IReadOnlyList<SegmentDto>> Recordings { get; } = new([]);

    /// <summary>The selected camera (owner detail screens).</summary>
    public StateCell<CameraDto?> SelectedCamera { get; } = new(null);

    /// <summary>
    /// Where the app sits in the tree: the sign-in page while
    /// <see cref="SignInFirst"/> holds, otherwise the route of
    /// <see cref="Route"/>.
    /// </summary>
    /// <param name="cameraGranted">Camera permission granted.</param>
    /// <returns>The route.</returns>
    public CameraScreenKind Screen(bool cameraGranted)
    {
        // The sign-in gate is checked before routing, so it overrides every route, including the
        // mode picker's successors; it never fires while the mode is null.
        if (SignInFirst(Mode.Value, Bridge.Value, PairSkipped.Value, SignedIn.Value,
            SignInSkipped.Value, SigningIn.Value))
            return CameraScreenKind.SignIn;
        // Route reads the same cells as the gate, so a cell change that clears the gate falls
        // through to the normal route on the next read.
        return Route(Mode.Value, Bridge.Value, PairSkipped.Value, Repairing.Value,
            cameraGranted, SelectedCamera.Value);
    }

    /// <summary>
    /// True while the route should hold on the sign-in page: a mode is
    /// chosen and the owner is not signed in, and either the sign-in page
    /// is open, or sign-in was not skipped, no bridge is paired and camera
    /// mode pairing was not skipped.
    /// </summary>
    /// <param name="mode">The chosen mode.</param>
    /// <param name="bridge">The paired bridge, or null.</param>
    /// <param name="pairSkipped">Owner skipped pairing.</param>
    /// <param name="signedIn">Cloud sign-in succeeded.</param>
    /// <param name="signInSkipped">Sign-in skipped this install.</param>
    /// <param name="signingIn">True while the cloud sign-in page is open.</param>
    /// <returns>True when the gate holds.</returns>
    public static bool SignInFirst(AppMode? mode, BridgeConfig? bridge,
        bool pairSkipped, bool signedIn, bool signInSkipped, bool signingIn) =>
        mode is not null && !signedIn &&
            (signingIn ||
                (!signInSkipped && bridge is null &&
                    !(mode == AppMode.Camera && pairSkipped)));

    /// <summary>The pure route, injectable for tests.</summary>
    /// <param name="mode">The mode, or null at startup.</param>
    /// <param name="bridge">The bridge config, or null while unpaired.</param>
    /// <param name="pairSkipped">Owner skipped pairing.</param>
    /// <param name="repairing">True while re-pairing after a changed identity.</param>
    /// <param name="cameraGranted">Camera permission granted.</param>
    /// <param name="selected">The selected camera.</param>
    /// <returns>The route.</returns>
    public static CameraScreenKind Route(AppMode? mode, BridgeConfig? bridge,
        bool pairSkipped, bool repairing, bool cameraGranted, CameraDto? selected) =>
        mode switch
        {
            null => CameraScreenKind.ModePicker,
            // Camera mode: pairing precedes the permission gate.
            AppMode.Camera when bridge is null && !pairSkipped => CameraScreenKind.Pair,
            AppMode.Camera when repairing && bridge is not null => CameraScreenKind.Repair,
            AppMode.Camera when !cameraGranted => CameraScreenKind.Permission,
            AppMode.Camera => CameraScreenKind.Camera,
            _ when bridge is null => CameraScreenKind.Pair,
            _ when repairing => CameraScreenKind.Repair,
            _ => selected is null ? CameraScreenKind.ViewerList : CameraScreenKind.ViewerDetail,
        };

    /// <summary>Whether the recorder service should run.</summary>
    /// <param name="cameraGranted">Camera permission granted.</param>
    /// <returns>True to run the recorder.</returns>
    public bool RecorderShouldRun(bool cameraGranted) =>
        Mode.Value == AppMode.Camera && (Bridge.Value is not null || PairSkipped.Value) &&
        cameraGranted && _prefs.BackgroundMode;

    /// <summary>The live banner: an updated SPKI arrived and must be
    /// confirmed with the owner (plan sec 3).</summary>
    public bool ShowCertChanged => Pair.Value.CertChanged is not null && !Repairing.Value &&
        Bridge.Value is not null;

    /// <summary>Chooses a mode and persists it.</summary>
    /// <param name="mode">The chosen mode.</param>
    public void SetMode(AppMode mode)
    {
        // Prefs are written before the cell so that a reader reacting to the Mode change already
        // sees the persisted value; the selected camera is cleared first so the new route never
        // lands on a stale detail screen.
        _prefs.Mode = mode;
        SelectedCamera.Value = null;
        Mode.Value = mode;
    }

    /// <summary>Skips cloud sign-in for this install.</summary>
    public void SkipSignIn()
    {
        _prefs.SignInSkipped = true;
        SignInSkipped.Value = true;
        SigningIn.Value = false;
    }

    /// <summary>Opens the cloud sign-in page (e.g. "Add cameras").</summary>
    public void OpenSignIn() => SigningIn.Value = true;

    /// <summary>Records successful cloud sign-in.</summary>
    public void SignInCompleted()
    {
        SignedIn.Value = true;
        SigningIn.Value = false;
    }

    /// <summary>Clears the session (explicit sign-out) and marks sign-in
    /// as skipped.</summary>
    public void SignedOut()
    {
        SignedIn.Value = false;
        // Sign-out goes through the skip path, so after signing out the gate no longer holds the
        // app on the sign-in page even with no bridge paired.
        SkipSignIn();
    }

    /// <summary>
    /// Start LAN pairing: pin, fingerprint (optionally pre-stored),
    /// pair with device fields, store, ready.
    /// </summary>
    /// <param name="host">Bridge host.</param>
    /// <param name="port">Bridge port.</param>
    /// <param name="pin">6-digit pairing PIN.</param>
    /// <returns>The task.</returns>
    public Task PairBridge(string host, int port, string pin) => _pair.Start(host, port, pin);

    /// <summary>Owner confirmation of a displayed fingerprint.</summary>
    /// <param name="matches">Whether the owner confirmed the fingerprint.</param>
    /// <returns>The task.</returns>
    public Task ConfirmBridgeFingerprint(bool matches) => _pair.Confirm(matches);

    /// <summary>Opens the repair path: re-pair even though a bridge is
    /// stored.</summary>
    public void RepairBridge() => Repairing.Value = true;

    /// <summary>Cancels repair and returns to the viewer.</summary>
    public void CancelRepair()
    {
        _pair.Dismiss();
        Repairing.Value = false;
    }

    /// <summary>Clears the bridge pairing and marks pairing as skipped.</summary>
    public void UnpairBridge()
    {
        // Resetting the pair flow before clearing the bridge keeps a stale fingerprint prompt or
        // certificate-changed banner from showing against a null bridge.
        _pair.Reset();
        Repairing.Value = false;
        _prefs.ClearBridgeConfig();
        Bridge.Value = null;
        // The dashboard state and selection are cleared with the bridge because they were loaded
        // from that bridge.
        Viewer.Value = new ViewerState(false, null, null);
        SelectedCamera.Value = null;
        // Unpairing marks pairing skipped, so camera mode goes on to the permission or camera
        // screen rather than straight back to the Pair screen; other modes still route to Pair
        // because their route ignores the skip.
        SkipPairing();
    }

    /// <summary>Leaves pairing for camera UI without a bridge.</summary>
    public void SkipPairing()
    {
        _prefs.PairSkipped = true;
        PairSkipped.Value = true;
    }

    /// <summary>Clears pairing skip so the owner can pair or repair.</summary>
    public void OpenPairing()
    {
        _prefs.PairSkipped = false;
        PairSkipped.Value = false;
    }

    /// <summary>Changes the segment length (owner controls).</summary>
    /// <param name="v">The new value.</param>
    public void SetSegment(SegmentLength v)
    {
        _prefs.Segment = v;
        Settings.Update(s => s with { Segment = v });
    }

    /// <summary>Changes the quality preset.</summary>
    /// <param name="v">The new value.</param>
    public void SetQuality(VideoQuality v)
    {
        _prefs.Quality = v;
        Settings.Update(s => s with { Quality = v });
    }

    /// <summary>Changes the archive size (fixed ladder).</summary>
    /// <param name="v">The new value.</param>
    public void SetArchive(ArchiveSize v)
    {
        _prefs.Archive = v;
        Settings.Update(s => s with { Archive = v });
    }

    /// <summary>Changes the lens (camera device ids lead, enum fallback).</summary>
    /// <param name="v">The new value.</param>
    /// <param name="deviceId">Native camera id for discovered lenses.</param>
    public void SetLens(LensChoice v, string? deviceId = null)
    {
        // The device id is written before the lens so that a lens with no discovered device clears
        // any earlier id.
        _prefs.DeviceId = deviceId;
        _prefs.Lens = v;
        Settings.Update(s => s with { Lens = v });
    }

    /// <summary>Changes the camera name.</summary>
    /// <param name="v">The new value.</param>
    public void SetName(string v)
    {
        _prefs.CameraName = v;
        // The name has no field in the draft record update, so the whole draft is rebuilt from
        // prefs, which also drops any unsaved draft values.
        Settings.Value = _prefs.Settings();
    }

    /// <summary>Changes the fps.</summary>
    /// <param name="v">The new value.</param>
    public void SetFps(FpsChoice v)
    {
        _prefs.Fps = v;
        Settings.Update(s => s with { Fps = v });
    }

    /// <summary>Changes the bitrate mode.</summary>
    /// <param name="v">The new value.</param>
    public void SetBitrateMode(BitrateMode v)
    {
        _prefs.BitrateMode = v;
        Settings.Update(s => s with { BitrateMode = v });
    }

    /// <summary>Changes the motion mode.</summary>
    /// <param name="v">The new value.</param>
    public void SetMotionMode(MotionMode v)
    {
        _prefs.MotionMode = v;
        Settings.Update(s => s with { MotionMode = v });
    }

    /// <summary>Changes audio capture.</summary>
    /// <param name="v">Audio on.</param>
    public void SetAudioOn(bool v)
    {
        _prefs.AudioOn = v;
        Settings.Update(s => s with { AudioOn = v });
    }

    /// <summary>Reloads the draft cell from prefs (remote settings apply).</summary>
    public void ReloadSettings() => Settings.Value = _prefs.Settings();

    /// <summary>
    /// Requests recording start/stop: persists the choice and signals the
    /// recorder runtime.
    /// </summary>
    /// <param name="on">True to request capture start.</param>
    public void SetRecording(bool on)
    {
        _prefs.RecordingOn = on;
        // Setting the same value again may not signal the runtime if the cell ignores equal
        // writes; RequestRestart avoids that by writing a fresh timestamp each time.
        _rt.RecordingRequested.Value = on;
    }

    /// <summary>
    /// Requests a recorder restart so changed camera and motion settings
    /// apply; the request carries the current UTC time in milliseconds.
    /// </summary>
    public void RequestRestart() =>
        _rt.RestartRequested.Value = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Loads the accessible camera list for the owner view. On a transport
    /// or parse failure the loading flag clears and the error is set.
    /// </summary>
    /// <param name="ct">Cancellation.</param>
    /// <returns>The task.</returns>
    public async Task RefreshCamerasAsync(CancellationToken ct = default)
    {
        var b = Bridge.Value;
        // With no bridge the call returns without touching Viewer, so an earlier list or error
        // stays shown.
        if (b is null) return;
        // The flag is set through Update so the previous list and error remain visible while
        // loading.
        Viewer.Update(v => v with { Loading = true });
        try
        {
            var list = await _viewerClient.ListCamerasAsync(b, ct).ConfigureAwait(false);
            // A success replaces the whole state, clearing any earlier error.
            Viewer.Value = new ViewerState(false, list, null);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or
            TaskCanceledException or FormatException or System.Text.Json.JsonException)
        {
            // Only transport, timeout, cancellation and parse failures are caught; any other
            // exception leaves Loading set to true and propagates to the caller. The previous list
            // is kept.
            Viewer.Update(v => v with { Loading = false, Error = "load" });
        }
    }

    /// <summary>Loads the recording list of a camera; on failure the list
    /// is cleared.</summary>
    /// <param name="cameraId">Device id.</param>
    /// <param name="ct">Cancellation.</param>
    /// <returns>The task.</returns>
    public async Task LoadRecordingsAsync(string cameraId, CancellationToken ct = default)
    {
        var b = Bridge.Value;
        // Without a bridge the recording list is left unchanged, unlike a failed load, which
        // clears it.
        if (b is null) return;
        try
        {
            var dto = await _viewerClient.ListRecordingsAsync(b, cameraId, ct).ConfigureAwait(false);
            Recordings.Value = dto.Segments;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or
            TaskCanceledException or FormatException or System.Text.Json.JsonException)
        {
            // A failure shows an empty list, so it looks the same as a camera with no segments.
            Recordings.Value = [];
        }
    }

    /// <summary>The stream URL of a camera, when the bridge pairing is
    /// present (the stream host is the bridge endpoint).</summary>
    /// <param name="cameraId">Device id.</param>
    /// <returns>The URL or null.</returns>
    public string? LiveUrl(string cameraId)
    {
        var b = Bridge.Value;
        // The URL is built from the bridge read at call time, so a URL obtained before an unpair
        // still points at the old bridge.
        return b is null ? null : BridgeViewerClient.LiveUrl(b, cameraId);
    }

    /// <summary>A recorded segment URL.</summary>
    /// <param name="cameraId">Device id.</param>
    /// <param name="file">Segment file name.</param>
    /// <returns>The URL or null.</returns>
    public string? SegmentUrl(string cameraId, string file)
    {
        var b = Bridge.Value;
        return b is null ? null : BridgeViewerClient.SegmentUrl(b, cameraId, file);
    }

    /// <summary>
    /// Known server `video` reasons mapped to the viewer status dot. Ownership,
    /// transfer and limit reasons map regardless of the online state; the
    /// others only while online. Unknown reasons map to null.
    /// </summary>
    public static VideoStatus? VideoStatusOf(CameraRuntime.Registration r) => r.Video switch
    {
        "camera_owned_by_other_device" => VideoStatus.OwnedByOtherDevice,
        "camera_transfer_pending" => VideoStatus.TransferPending,
        "camera_limit" => VideoStatus.CameraLimit,
        _ when r.Online => r.Video switch
        {
            "tls" => VideoStatus.Secure,
            "bridge_old" => VideoStatus.BridgeOld,
            "camera_pair_tls_required" => VideoStatus.NeedsTlsPair,
            "camera_update_required" => VideoStatus.ServerUnavailable,
            _ => null,
        },
        _ => null,
    };

    /// <summary>
    /// The per-viewer block state of a camera row, when present
    /// (plan sec 10.6). null means openable.
    /// </summary>
    public static ViewerBlock? ViewerBlockOf(CameraDto cam) => cam.Video switch
    {
        "camera_update_required" => ViewerBlock.NeedsUpdate,
        "camera_pair_tls_required" => ViewerBlock.NeedsTlsPair,
        _ => null,
    };

    /// <inheritdoc />
    public void Dispose()
    {
        // Unsubscribing here is needed because prefs holds a reference to this model through the
        // handlers and would keep raising reloads after disposal.
        _prefs.SettingsChanged -= ReloadSettings;
        _prefs.Applied -= ReloadSettings;
        // Detach ends the pair flow's hold on this model's callbacks, which store into prefs and
        // the Bridge cell.
        _pair.Detach();
    }
}
