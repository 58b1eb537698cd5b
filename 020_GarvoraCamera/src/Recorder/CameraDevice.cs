namespace Garvora.Camera.Recorder;

// Injection seam between the camera controller and the platform's camera.
public interface ICameraDevice : IAsyncDisposable
{
    Task StartAsync(CaptureConfig config, CancellationToken ct);

    Task RebindAsync(CaptureConfig config, CancellationToken ct);

    Task StopAsync();

    IReadOnlyList<CameraDeviceInfo> Devices();

    // Platform capabilities.
    bool LiveAvailable { get; }
    bool MotionAvailable { get; }

    // Motion-detector verdict for a stretch of time.
    bool HadMotionBetween(long fromMs, long toMs);

    // Last motion epoch ms; null when unknown.
    long? LastMotionMs { get; }

    // Records frames to an MP4 file until the returned recording is stopped;
    // audio adds the microphone track.
    Task<ISegmentRecording> StartSegmentAsync(string file, bool audio, CancellationToken ct);
}

// One live segment file.
public interface ISegmentRecording
{
    Task StopAsync();
}
