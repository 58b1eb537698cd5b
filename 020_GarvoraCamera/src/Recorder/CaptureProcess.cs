using System.Diagnostics;
using System.Text.RegularExpressions;
using Garvora.Camera.Data;

namespace Garvora.Camera.Recorder;

/// <summary>
/// The camera on ffmpeg. One engine process reads the camera (DirectShow, or the input handed in)
/// and writes raw frames to this process; the engine thread here feeds them to the motion detector
/// (1 fps observation), to the segment being written (one MP4 encoder process per segment) and, only
/// while a LAN viewer watches, to the live sub-stream (an MJPEG encoder whose frames go on the bus).
/// </summary>
public sealed partial class CaptureProcess : ICameraDevice
{
    const long ObserveEveryMs = 1000;

    readonly MjpegFrameBus _bus;
    readonly string[]? _input;
    readonly string _ffmpeg;
    readonly Func<long> _now;
    readonly Action<string>? _log;
    readonly MotionDetector _motion = new();
    readonly object _gate = new();
    CaptureConfig? _config;
    Process? _engine;
    Task? _pump;
    Segment? _segment;
    Process? _live;
    Task? _liveReader;
    IReadOnlyList<(string Name, bool Video)>? _directShow;
    string? _lastError;

    /// <param name="input">ffmpeg input arguments, space-separated, that replace the DirectShow
    /// camera (for example a lavfi test source); null records the camera the config names.</param>
    public CaptureProcess(MjpegFrameBus bus, string? input = null, string ffmpeg = "ffmpeg",
        Func<long>? now = null, Action<string>? log = null)
    {
        _bus = bus;
        _input = input?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        _ffmpeg = ffmpeg;
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _log = log;
    }

    public bool LiveAvailable => true;
    public bool MotionAvailable => true;
    public long? LastMotionMs => _motion.LastMotionMs();
    public bool HadMotionBetween(long fromMs, long toMs) => _motion.HadMotionBetween(fromMs, toMs);

    public IReadOnlyList<CameraDeviceInfo> Devices() => _input is null
        // ffmpeg does not say which way a camera faces.
        ? DirectShow().Where(d => d.Video).Select(d => new CameraDeviceInfo(d.Name, d.Name, LensChoice.External)).ToList()
        : [new CameraDeviceInfo("input", string.Join(' ', _input), LensChoice.External)];

    /// <summary>Starts the engine and returns once the first frame has arrived; a camera that
    /// gives none within 15 s fails the start with ffmpeg's last word.</summary>
    public async Task StartAsync(CaptureConfig config, CancellationToken ct)
    {
        await StopAsync().ConfigureAwait(false);
        _config = config;
        var first = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var engine = Run(EngineArgs(config), stdin: false, stdout: true);
        _engine = engine;
        _pump = Task.Factory.StartNew(() => Pump(engine, config, first), TaskCreationOptions.LongRunning);
        await first.Task.WaitAsync(TimeSpan.FromSeconds(15), ct).ConfigureAwait(false);
    }

    public Task RebindAsync(CaptureConfig config, CancellationToken ct) => StartAsync(config, ct);

    public async Task StopAsync()
    {
        Segment? seg;
        lock (_gate) seg = _segment;
        if (seg is not null) await seg.StopAsync().ConfigureAwait(false);
        if (_engine is { } engine)
        {
            try { engine.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            if (_pump is not null) await _pump.ConfigureAwait(false);
            engine.Dispose();
            _engine = null; _pump = null;
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    /// <summary>An engine that has died since the start is started again before the segment.</summary>
    public async Task<ISegmentRecording> StartSegmentAsync(string file, bool audio, CancellationToken ct)
    {
        var cfg = _config ?? throw new InvalidOperationException("camera not started");
        if (_engine is null || _engine.HasExited) await StartAsync(cfg, ct).ConfigureAwait(false);
        var seg = new Segment(this, Run(SegmentArgs(cfg, file, audio), stdin: true, stdout: false));
        lock (_gate) _segment = seg;
        return seg;
    }

    List<string> EngineArgs(CaptureConfig cfg)
    {
        var (w, h) = cfg.Quality.Resolution();
        var args = new List<string> { "-hide_banner", "-loglevel", "error", "-nostdin" };
        if (_input is not null) args.AddRange(_input);
        else
        {
            var name = string.IsNullOrWhiteSpace(cfg.DeviceId)
                ? DirectShow().FirstOrDefault(d => d.Video).Name ?? throw new IOException("no camera found")
                : cfg.DeviceId;
            args.AddRange(["-f", "dshow", "-rtbufsize", "64M", "-i", "video=" + name]);
        }
        args.AddRange(["-an", "-vf", $"scale={w}:{h},fps={cfg.Fps.Fps()}", "-pix_fmt", "yuv420p", "-f", "rawvideo", "pipe:1"]);
        return args;
    }

    List<string> SegmentArgs(CaptureConfig cfg, string file, bool audio)
    {
        var (w, h) = cfg.Quality.Resolution();
        int fps = cfg.Fps.Fps(), bitrate = cfg.TargetBitrate;
        var args = new List<string> { "-hide_banner", "-loglevel", "error",
            "-f", "rawvideo", "-pix_fmt", "yuv420p", "-s", $"{w}x{h}", "-r", $"{fps}", "-i", "pipe:0" };
        // The microphone rides along only on the DirectShow camera; an input handed in has none.
        var mic = audio && _input is null ? DirectShow().FirstOrDefault(d => !d.Video).Name : null;
        if (mic is not null) args.AddRange(["-f", "dshow", "-i", "audio=" + mic, "-c:a", "aac", "-shortest"]);
        // One keyframe a second, so a clip cut by stream copy starts at most a second early; each
        // packet is flushed, so the open segment grows on disk for the server to serve.
        args.AddRange(["-c:v", "libx264", "-preset", "veryfast", "-b:v", $"{bitrate}", "-maxrate", $"{bitrate}",
            "-bufsize", $"{2 * bitrate}", "-g", $"{fps}", "-pix_fmt", "yuv420p", "-movflags", "+faststart",
            "-flush_packets", "1", "-y", file]);
        return args;
    }

    void Pump(Process engine, CaptureConfig cfg, TaskCompletionSource first)
    {
        var (w, h) = cfg.Quality.Resolution();
        var frame = new byte[w * h * 3 / 2];
        var stdout = engine.StandardOutput.BaseStream;
        long? observed = null;
        try
        {
            while (true)
            {
                stdout.ReadExactly(frame);
                first.TrySetResult();
                var now = _now();
                if (observed is null || now - observed >= ObserveEveryMs)
                {
                    observed = now;
                    _motion.Submit(MotionDetector.LumaGrid(frame.AsSpan(0, w * h), w, h, w), now);
                }
                Segment? seg;
                lock (_gate) seg = _segment;
                seg?.Write(frame);
                FeedLive(frame, cfg);
            }
        }
        catch (Exception e) when (e is EndOfStreamException or IOException or ObjectDisposedException or InvalidOperationException) { }
        first.TrySetException(new IOException("camera gave no video: " + (_lastError ?? "ffmpeg ended")));
        StopLive();
        _bus.Clear();
        _log?.Invoke("camera engine ended");
    }

    /// <summary>The live sub-stream runs only while at least one viewer watches.</summary>
    void FeedLive(byte[] frame, CaptureConfig cfg)
    {
        if (_bus.ViewerCount == 0) { StopLive(); return; }
        if (_live is null || _live.HasExited)
        {
            StopLive();
            var (w, h) = cfg.Quality.Resolution();
            _live = Run(["-hide_banner", "-loglevel", "error", "-f", "rawvideo", "-pix_fmt", "yuv420p",
                "-s", $"{w}x{h}", "-r", $"{cfg.Fps.Fps()}", "-i", "pipe:0", "-vf", "scale=640:-2",
                "-c:v", "mjpeg", "-q:v", "7", "-f", "mjpeg", "pipe:1"], stdin: true, stdout: true);
            var live = _live;
            _liveReader = Task.Run(() => ReadJpegs(live.StandardOutput.BaseStream));
        }
        try { _live.StandardInput.BaseStream.Write(frame); }
        catch (IOException) { StopLive(); }
    }

    void StopLive()
    {
        if (_live is null) return;
        try { _live.StandardInput.Close(); } catch (IOException) { }
        try { _live.Kill(); } catch (InvalidOperationException) { }
        _liveReader?.Wait(2000);
        _live.Dispose();
        _live = null; _liveReader = null;
    }

    /// <summary>Splits the encoder's output at each JPEG end marker; entropy-coded data stuffs
    /// every 0xFF, so FF D9 only ends a frame.</summary>
    void ReadJpegs(Stream s)
    {
        var pending = new MemoryStream();
        var buf = new byte[65536];
        try
        {
            int n;
            while ((n = s.Read(buf, 0, buf.Length)) > 0)
            {
                pending.Write(buf, 0, n);
                var data = pending.GetBuffer();
                int len = (int)pending.Length, start = 0;
                for (int i = 1; i < len; i++)
                {
                    if (data[i - 1] != 0xFF || data[i] != 0xD9) continue;
                    _bus.Publish(data[start..(i + 1)]);
                    start = i + 1;
                }
                var rest = data[start..len];
                pending.SetLength(0);
                pending.Write(rest);
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
    }

    Process Run(IEnumerable<string> args, bool stdin, bool stdout)
    {
        var psi = new ProcessStartInfo(_ffmpeg)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true,
            RedirectStandardInput = stdin, RedirectStandardOutput = stdout,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        var p = Process.Start(psi) ?? throw new IOException("ffmpeg did not start");
        p.ErrorDataReceived += (_, e) =>
        {
            if (string.IsNullOrWhiteSpace(e.Data)) return;
            _lastError = e.Data;
            _log?.Invoke("ffmpeg: " + e.Data);
        };
        p.BeginErrorReadLine();
        return p;
    }

    /// <summary>The DirectShow cameras and microphones, listed once; none where DirectShow isn't.</summary>
    IReadOnlyList<(string Name, bool Video)> DirectShow()
    {
        if (_directShow is not null) return _directShow;
        var psi = new ProcessStartInfo(_ffmpeg, "-hide_banner -list_devices true -f dshow -i dummy")
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
        using var p = Process.Start(psi) ?? throw new IOException("ffmpeg did not start");
        var text = p.StandardError.ReadToEnd();
        p.WaitForExit();
        return _directShow = DeviceLine().Matches(text)
            .Select(m => (m.Groups[1].Value, m.Groups[2].Value == "video")).ToList();
    }

    [GeneratedRegex("\"([^\"]+)\" \\((video|audio)\\)")]
    private static partial Regex DeviceLine();

    /// <summary>One MP4 being written: frames go to its encoder until the stop closes its input,
    /// and the encoder then finishes the file.</summary>
    sealed class Segment(CaptureProcess owner, Process encoder) : ISegmentRecording
    {
        bool _closed;
        Task? _stopped;

        public void Write(byte[] frame)
        {
            lock (this)
            {
                if (_closed) return;
                try { encoder.StandardInput.BaseStream.Write(frame); }
                catch (IOException) { _closed = true; }
            }
        }

        /// <summary>Both the recorder and a stopping camera may stop a segment; the file is
        /// finished once.</summary>
        public Task StopAsync()
        {
            lock (owner._gate) if (owner._segment == this) owner._segment = null;
            lock (this)
            {
                if (_stopped is not null) return _stopped;
                _closed = true;
                try { encoder.StandardInput.Close(); } catch (IOException) { }
                return _stopped = encoder.WaitForExitAsync();
            }
        }
    }
}
