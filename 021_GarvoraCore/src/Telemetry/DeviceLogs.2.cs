using System.Text;
using System.Text.Json;
using Garvora.Core.Support;

namespace Garvora.Core.Telemetry;

/// <summary>
/// Device-log ingress. Each tick reads bytes appended to the core log since the
/// last checkpoint, caps the payload at 2 MiB, turns it into text lines, scrubs
/// them, and admits one batch item into the shared sender. The byte offset is
/// committed only after a confirmed admission; refusal keeps the offset so the
/// next tick retries the same bytes.
///
/// The `device-logs` setting is a minute interval, 0 meaning off: off → no
/// timer, no file read, no upload, and the checkpoint is cleared. Without a
/// valid checkpoint only lines since the current interval floor are kept.
/// </summary>
public sealed class DeviceLogs : IDisposable
{
    /// <summary>Bytes read from the core log per tick (2 MiB cap).</summary>
    internal const int MaxReadBytes = 2 * 1024 * 1024;
    /// <summary>Timer cadence. Due-ness is applied per tick by the pure logic.</summary>
    public static readonly TimeSpan CollectInterval = TimeSpan.FromMinutes(5);

    private static readonly TimeSpan FirstDelay = TimeSpan.FromMinutes(1);
    private readonly ErrorTelemetry _telemetry;
    private readonly string _logPath;
    private readonly string _statePath;
    private readonly TimeProvider _time;
    private readonly ICoreLog _log;
    private readonly object _lock = new();
    private ITimer? _timer;
    private State _state;

    public DeviceLogs(ErrorTelemetry telemetry, string logPath, string stateDirectory, TimeProvider? time = null, ICoreLog? log = null)
    {
        _telemetry = telemetry;
        _logPath = logPath;
        _statePath = Path.Combine(stateDirectory, "device-logs.json");
        _time = time ?? TimeProvider.System;
        _log = log ?? NullCoreLog.Instance;
        _state = LoadState();
    }

    /// <summary>The current device-logs interval in minutes; 0 means off (no timer/read/upload).</summary>
    public int Minutes { get { lock (_lock) return _state.Minutes; } }

    /// <summary>UTC epoch ms of the last confirmed device-log upload; 0 until one succeeds.</summary>
    public long LastShipMs { get { lock (_lock) return _state.LastShip; } }

    /// <summary>
    /// Start the timer if logs are already enabled at launch. The interval
    /// is applied separately through <see cref="Configure"/>.
    /// </summary>
    public void Resume()
    {
        lock (_lock)
        {
            if (_state.Minutes > 0) StartLocked();
        }
    }

    public void Configure(int? minutes)
    {
        try
        {
            var next = DeviceLogsLogic.SanitizeMinutes(minutes);
            lock (_lock)
            {
                // Nothing to do when the interval is unchanged and already running, or already
                // off. The same minutes with no timer, as after loading state, still starts one.
                if (_state.Minutes == next && (next == 0 || _timer != null)) return;
                // Turning off discards Offset and LastShip too, so re-enabling starts without a
                // checkpoint.
                _state = next == 0
                    ? new State()
                    : _state with { Minutes = next };
                SaveState();
                if (next == 0) StopLocked(); else StartLocked();
            }
        }
        catch (Exception e)
        {
            _log.Debug("device-logs", "configure: " + e.GetType().Name);
        }
    }

    /// <summary>One collection pass. Returns the enqueue level, or 0 when
    /// nothing was sent (off, not due, no new lines, or a refused admission).</summary>
    public int Tick(bool force = false)
    {
        try
        {
            lock (_lock)
            {
                var minutes = _state.Minutes;
                if (minutes == 0) return 0;
                var now = _time.GetUtcNow();
                var nowMs = now.ToUnixTimeMilliseconds();
                if (!force && !DeviceLogsLogic.Due(_state.LastShip, nowMs, minutes)) return 0;

                var raw = ReadNew(_state.Offset, out var length, out var cut);
                var lines = DeviceLogsLogic.Lines(raw);
                // No checkpoint, or a checkpoint past the end because the file shrank: ReadNew
                // then started at 0, so only lines since the current interval floor are kept, not
                // the whole file.
                if (_state.Offset <= 0 || _state.Offset > length)
                    lines = DeviceLogsLogic.Since(lines, DeviceLogsLogic.Floor(nowMs, minutes));
                var scrubbed = lines.Select(DeviceLogsLogic.ScrubLine).ToList();

                var level = scrubbed.Count == 0 ? 0 : _telemetry.EnqueueDeviceLog(scrubbed, minutes, cut);
                // A refused admission leaves Offset and LastShip unchanged, so the next tick
                // rereads the same bytes. An empty batch still advances both.
                if (scrubbed.Count > 0 && level == 0) return 0;

                // length is start plus the bytes actually read, so bytes appended during the read
                // are picked up next tick.
                _state = _state with { Offset = length, LastShip = nowMs };
                SaveState();
                return level;
            }
        }
        catch (Exception e)
        {
            _log.Debug("device-logs", "tick: " + e.GetType().Name);
            return 0;
        }
    }

    /// <summary>Collect what the interval has accrued right now.</summary>
    public int ShipNow() => Tick(true);

    public void Dispose()
    {
        lock (_lock) StopLocked();
    }

    private void StartLocked()
    {
        if (_timer != null) return;
        // The first tick runs after one minute, then every five. Due decides whether a tick
        // actually sends.
        _timer = _time.CreateTimer(_ => Tick(), null, FirstDelay, CollectInterval);
    }

    private void StopLocked()
    {
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>Bytes from the core log at or after <paramref name="offset"/>, capped
    /// at the last 2 MiB; a cut payload starts after its first newline.</summary>
    private string ReadNew(long offset, out long length, out int cut)
    {
        cut = 0; length = 0;
        if (!File.Exists(_logPath)) return "";
        // Share read/write/delete with the logger so an actively appending
        // writer is never contended.
        using var fs = new FileStream(_logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        length = fs.Length;
        var start = offset > 0 && offset <= length ? offset : 0;
        // Keep only the newest 2 MiB. For example, a start of 1 MiB and a length of 5 MiB gives a
        // start of 3 MiB and cut = 1.
        if (length - start > MaxReadBytes) { start = length - MaxReadBytes; cut = 1; }
        fs.Seek(start, SeekOrigin.Begin);
        var buffer = new byte[length - start];
        // Loop to accumulate the full chunk: one read may return fewer bytes than
        // requested. `total` becomes the actually-read byte count, and `length` is
        // the checkpointed offset (= start + total).
        var total = 0;
        while (total < buffer.Length)
        {
            var r = fs.Read(buffer, total, buffer.Length - total);
            if (r <= 0) break;
            total += r;
        }
        // Only complete lines count: a line still being written is left for the next tick.
        total = total > 0 ? Array.LastIndexOf(buffer, (byte)'\n', total - 1) + 1 : 0;
        length = start + total;
        var text = Encoding.UTF8.GetString(buffer, 0, total);
        // A cut start can land mid-line or mid-character, so everything up to the first newline is
        // dropped. With no newline the whole text is kept.
        if (cut > 0)
        {
            var nl = text.IndexOf('\n');
            if (nl >= 0) text = text[(nl + 1)..];
        }
        return text;
    }

    private State LoadState()
    {
        try
        {
            // A missing, null or unreadable state file yields a default State with the feature
            // off.
            return File.Exists(_statePath) ? JsonSerializer.Deserialize<State>(File.ReadAllText(_statePath)) ?? new() : new();
        }
        catch (Exception)
        {
            return new();
        }
    }

    private void SaveState()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
            // A failed save is only logged. In memory the checkpoint still advances, but after a
            // restart the older saved offset is used.
            File.WriteAllText(_statePath, JsonSerializer.Serialize(_state));
        }
        catch (Exception e)
        {
            _log.Debug("device-logs", "state: " + e.GetType().Name);
        }
    }

    internal sealed record State
    {
        public int Minutes { get; init; }
        public long Offset { get; init; }
        public long LastShip { get; init; }
    }
}
