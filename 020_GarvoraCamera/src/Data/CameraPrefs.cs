using System.Text.Json.Nodes;
using Garvora.Camera.Server;
using Garvora.Core.Platform;

namespace Garvora.Camera.Data;

/// <summary>
/// On-disk preferences in one JSON object, with tokens kept in the secret store instead. All access
/// to _o goes through _gate and every write saves the whole file.
/// </summary>
public sealed class CameraPrefs
{
    const string FileName = "camera-prefs.json";
    const string SecretBridgeToken = "bridge-token";
    const string SecretProxyTokens = "proxy-tokens";
    public const int DefaultBridgePort = 9101;

    readonly string _dir;
    readonly string _file;
    readonly ISecretStore _secrets;
    readonly Func<string> _defaultName;
    JsonObject _o;
    readonly object _gate = new();

    public CameraPrefs(string dir, ISecretStore secrets, Func<string>? defaultName = null)
    {
        _dir = dir;
        Directory.CreateDirectory(dir);
        _file = Path.Combine(dir, FileName);
        _secrets = secrets;
        _defaultName = defaultName ?? (() =>
            string.IsNullOrWhiteSpace(Environment.MachineName) ? "Camera" : Environment.MachineName);
        // A missing or unparsable prefs file starts as an empty object, so every getter falls back
        // to its default.
        _o = Json.ParseObject(AtomicFile.Read(_file)) ?? new JsonObject();
    }

    public ISecretStore Secrets => _secrets;
    public string Dir => _dir;
    string? S(string k) { lock (_gate) return Json.Content(Json.Prim(_o, k)); }
    int? I(string k) { lock (_gate) return Json.IntOf(_o, k); }
    bool? B(string k) { lock (_gate) return Json.BoolOf(_o, k); }

    /// <summary>
    /// A null value removes the key, which makes the getter report its default again.
    /// </summary>
    void Put(string k, JsonNode? v) { lock (_gate) { if (v == null) _o.Remove(k); else _o[k] = v; AtomicFile.Write(_file, _o.ToJsonString(Json.Compact)); } }

    /// <summary>Any change to the managed manifest knobs; a registered device re-syncs.</summary>
    public event Action? SettingsChanged;

    /// <summary>
    /// The recording pipeline may have changed — codec/capture knobs or recording
    /// itself. Fires even when none of those actually moved, because naming the
    /// camera is also a save and a save means "apply": always recreating the
    /// capture session beat agonising over exactly which key needs it.
    /// </summary>
    public event Action? Applied;

    void Changed() => SettingsChanged?.Invoke();

    // ─── app mode & bridge ──────────────────────────────────────────────────
    public AppMode? Mode
    {
        get => CameraSettingsWire.ModeFromName(S("app_mode"));
        set => Put("app_mode", value is { } m ? CameraSettingsWire.Wire(m) : null);
    }

    public BridgeConfig? BridgeConfig()
    {
        var host = S("bridge_host");
        if (string.IsNullOrWhiteSpace(host)) return null;
        var token = _secrets.Read(SecretBridgeToken);
        if (string.IsNullOrWhiteSpace(token)) return null;
        var fp = S("bridge_fingerprint");
        return new BridgeConfig(host, I("bridge_port") ?? DefaultBridgePort, token,
            string.IsNullOrWhiteSpace(fp) ? null : fp);
    }

    public void SetBridgeConfig(BridgeConfig cfg)
    {
        // The token goes to the secret store before the host is written. BridgeConfig needs both
        // the host and the token, so it returns null until the host exists.
        _secrets.Write(SecretBridgeToken, cfg.Token);
        lock (_gate)
        {
            _o["bridge_host"] = cfg.Host;
            _o["bridge_port"] = cfg.Port;
            if (cfg.Fingerprint == null) _o.Remove("bridge_fingerprint");
            else _o["bridge_fingerprint"] = cfg.Fingerprint;
            // Host, port and fingerprint are saved in a single file write under the lock, so
            // readers never see a mix of old and new pairing.
            AtomicFile.Write(_file, _o.ToJsonString(Json.Compact));
        }
        BridgeChanged?.Invoke();
    }

    public void ClearBridgeConfig()
    {
        // The token is deleted first. BridgeConfig then returns null even if the later file write
        // fails.
        _secrets.Delete(SecretBridgeToken);
        lock (_gate)
        {
            _o.Remove("bridge_host");
            _o.Remove("bridge_port");
            _o.Remove("bridge_fingerprint");
            AtomicFile.Write(_file, _o.ToJsonString(Json.Compact));
        }
        BridgeChanged?.Invoke();
    }

    public event Action? BridgeChanged;

    public bool PairSkipped { get => B("pair_skipped") ?? false; set => Put("pair_skipped", value); }
    public bool SignInSkipped { get => B("sign_in_skipped") ?? false; set => Put("sign_in_skipped", value); }

    // ─── settings ───────────────────────────────────────────────────────────
    public SegmentLength Segment { get => CameraSettingsWire.SegmentFromSeconds(I("segment_seconds") ?? 60); set { Put("segment_seconds", CameraSettingsWire.Seconds(value)); Changed(); } }
    public VideoQuality Quality { get => CameraSettingsWire.QualityFromName(S("quality")); set { Put("quality", CameraSettingsWire.Wire(value)); Changed(); } }
    public ArchiveSize Archive { get => CameraSettingsWire.ArchiveFromGib(I("archive_gib") ?? 4); set { Put("archive_gib", CameraSettingsWire.Gib(value)); Changed(); } }
    public LensChoice Lens { get => CameraSettingsWire.LensFromName(S("lens")); set { Put("lens", CameraSettingsWire.Wire(value)); Changed(); } }
    public FpsChoice Fps { get => CameraSettingsWire.FpsFromInt(I("fps") ?? 15); set { Put("fps", CameraSettingsWire.Fps(value)); Changed(); } }
    public BitrateMode BitrateMode { get => CameraSettingsWire.BitrateFromName(S("bitrate_mode")); set { Put("bitrate_mode", CameraSettingsWire.Wire(value)); Changed(); } }
    public MotionMode MotionMode { get => CameraSettingsWire.MotionFromName(S("motion_mode")); set { Put("motion_mode", CameraSettingsWire.Wire(value)); Changed(); } }
    public bool AudioOn { get => B("audio_on") ?? true; set { Put("audio_on", value); Changed(); } }
    public string? DeviceId { get => S("device_id"); set { Put("device_id", string.IsNullOrWhiteSpace(value) ? null : value); Changed(); } }
    /// <summary>
    /// Setting this does not raise SettingsChanged. A blank stored name reads back as the default
    /// name, for example the machine name.
    /// </summary>
    public string CameraName { get => S("camera_name") is { } n && !string.IsNullOrWhiteSpace(n) ? n : _defaultName(); set => Put("camera_name", value.Trim()); }

    public CameraSettings Settings() =>
        new CameraSettings(Segment, Quality, Archive, Lens, CameraName, Fps, BitrateMode, MotionMode, AudioOn);

    /// <summary>
    /// Writes every key the edit carried in one save. Returns whether any managed
    /// knob other than the name moved; <see cref="Applied"/> fires regardless.
    /// </summary>
    public bool Apply(CameraConfigCodec.Partial p)
    {
        // The snapshot is taken before the lock. A concurrent setter can land between the snapshot
        // and the write and be counted as part of this edit.
        var before = Settings();
        lock (_gate)
        {
            if (p.Segment is { } segment) _o["segment_seconds"] = CameraSettingsWire.Seconds(segment);
            if (p.Quality is { } quality) _o["quality"] = CameraSettingsWire.Wire(quality);
            if (p.Archive is { } archive) _o["archive_gib"] = CameraSettingsWire.Gib(archive);
            if (p.Lens is { } lens) _o["lens"] = CameraSettingsWire.Wire(lens);
            // Name arrives non-blank from ParsePartial but is trimmed here to match the CameraName
            // setter.
            if (p.Name is { } name) _o["camera_name"] = name.Trim();
            if (p.Fps is { } fps) _o["fps"] = CameraSettingsWire.Fps(fps);
            if (p.BitrateMode is { } bitrate) _o["bitrate_mode"] = CameraSettingsWire.Wire(bitrate);
            if (p.MotionMode is { } motion) _o["motion_mode"] = CameraSettingsWire.Wire(motion);
            if (p.AudioOn is { } audio) _o["audio_on"] = audio;
            // RecordingOn is written but is not part of CameraSettings. Toggling only recording
            // returns false and does not raise SettingsChanged, although Applied still fires.
            if (p.RecordingOn is { } recording) _o["recording_on"] = recording;
            AtomicFile.Write(_file, _o.ToJsonString(Json.Compact));
        }
        // The name is blanked on both sides, so a rename alone does not count as a change.
        var changed = Settings() with { Name = "" } != before with { Name = "" };
        if (changed) Changed();
        Applied?.Invoke();
        return changed;
    }

    public bool RecordingOn { get => B("recording_on") ?? true; set => Put("recording_on", value); }

    // ─── bridge proxy secret ──────────────────────────────────────────────
    // The rotating secret locked proxies verify against — host-read only,
    // never synced (see ProxyTokenState). Loaded whole or created fresh: a
    // missing or malformed secrets entry reads back as "no state", and the
    // seed still writes rather than silently running volatile.
    public ProxyTokenState ProxyTokens()
    {
        lock (_gate)
        {
            var o = Json.ParseObject(_secrets.Read(SecretProxyTokens));
            // A missing or malformed secrets entry, or one without "current", leads to a fresh
            // seed that replaces whatever was stored.
            var current = o is null ? null : Json.Content(Json.Prim(o, "current"));
            if (string.IsNullOrWhiteSpace(current))
            {
                // A fresh seed starts at version 2. A stored entry that has no "v" reads back as
                // 0.
                var seed = new ProxyTokenState(ProxyTokenState.FreshToken(), 2);
                SetProxyTokens(seed);
                return seed;
            }
            var next = Json.Content(Json.Prim(o!, "next"));
            return new ProxyTokenState(
                current,
                Json.IntOf(o!, "v") ?? 0,
                string.IsNullOrWhiteSpace(next) ? null : next);
        }
    }

    public void SetProxyTokens(ProxyTokenState s)
    {
        lock (_gate)
        {
            // "next" is omitted when null, and the reader turns a blank "next" back into null.
            var o = new JsonObject { ["current"] = s.Current, ["v"] = s.CurrentV };
            if (s.Next != null) o["next"] = s.Next;
            _secrets.Write(SecretProxyTokens, o.ToJsonString(Json.Compact));
        }
    }

    // Read-modify-write under the prefs lock: reads that live in this bag
    // co-locked, but the secrets-store file is its own, so a bare read-then-
    // SetProxyTokens straddling two threads (a UI rotate vs a host recovery
    // mint) could resurrect a value a concurrent writer just replaced.
    public ProxyTokenState UpdateProxyTokens(Func<ProxyTokenState, ProxyTokenState> change)
    {
        lock (_gate)
        {
            // _gate is a Monitor lock and is re-entrant, so calling ProxyTokens and SetProxyTokens
            // inside this lock does not deadlock.
            var before = ProxyTokens();
            var after = change(before);
            // Record equality skips the write when the change returns an equal state.
            if (after != before) SetProxyTokens(after);
            return after;
        }
    }

    // ─── install identity & runtime flags ──────────────────────────────────
    // The single id a camera registers and proxies under: generated on first
    // run in the same directory that holds these prefs, and never synced.
    public string InstallDeviceId() => CameraInstallId.LoadOrCreate(_dir);
    public bool Autostart { get => B("autostart") ?? true; set => Put("autostart", value); }
    public bool KeepAwake { get => B("keep_awake") ?? true; set => Put("keep_awake", value); }
    public bool BackgroundMode { get => B("background_mode") ?? true; set => Put("background_mode", value); }
    public long LastAliveMs
    {
        // The getter reads the value as a string, but the setter stores a JSON number. Whether S
        // returns a number's text depends on Json.Content; a read that returns null or fails to
        // parse gives 0.
        get => S("last_alive_ms") is { } raw && long.TryParse(raw, out var v) ? v : 0;
        set => Put("last_alive_ms", value);
    }
}
