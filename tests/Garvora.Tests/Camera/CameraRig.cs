using System.Diagnostics;
using Garvora.Camera;
using Garvora.Camera.Clips;
using Garvora.Camera.Data;
using Garvora.Camera.Recorder;
using Garvora.Core.Platform;

namespace Garvora.Tests.Camera;

/// <summary>
/// A camera as a host builds it, in a scratch folder: prefs over a memory secret store, the runtime,
/// the environment and the service on the ffmpeg capture, whose camera is one of ffmpeg's test
/// sources: the game of life, so there is motion to see.
/// </summary>
internal sealed class CameraRig : IAsyncDisposable
{
    public const string TestSource = "-re -f lavfi -i life=size=640x480:rate=10:mold=10:ratio=0.5";

    public string Dir { get; } = Directory.CreateTempSubdirectory("garvora-camera-").FullName;
    public ISecretStore Secrets { get; } = new MemorySecretStore();
    public CameraPrefs Prefs { get; }
    public CameraRuntime Runtime { get; } = new();
    public CameraService Service { get; }

    public CameraRig(string input = TestSource)
    {
        Prefs = new CameraPrefs(Dir, Secrets, () => "Porch");
        Prefs.Segment = SegmentLength.S30;
        Prefs.Quality = VideoQuality.SD;
        Prefs.Fps = FpsChoice.F10;
        var env = new CameraEnvironment { AppVersion = "test", DataDir = Dir, MicrophoneAllowed = () => false };
        Service = new CameraService(Prefs, Runtime, env, bus => new CaptureProcess(bus, input, now: env.Now),
            Prefs.InstallDeviceId(), new ClipCutter().Cut);
    }

    /// <summary>The service started and its first segment being written.</summary>
    public async Task<CameraRig> StartAsync()
    {
        Service.Start();
        await Until(() => Runtime.Recording.Value && Runtime.HttpPort.Value is not null, 30);
        // The encoder has written the file's head.
        var first = Path.Combine(Service.SegmentsDir, SegmentName.Of(Runtime.CurrentSegmentStartMs.Value!.Value));
        await Until(() => new FileInfo(first) is { Exists: true, Length: > 1024 }, 10);
        return this;
    }

    public string BaseUrl => $"https://127.0.0.1:{Runtime.HttpPort.Value}";

    public static async Task Until(Func<bool> done, int seconds)
    {
        var watch = Stopwatch.StartNew();
        while (!done())
        {
            if (watch.Elapsed > TimeSpan.FromSeconds(seconds)) throw new TimeoutException("condition not met in time");
            await Task.Delay(100);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await Service.DisposeAsync();
        try { Directory.Delete(Dir, recursive: true); } catch (IOException) { }
    }
}
