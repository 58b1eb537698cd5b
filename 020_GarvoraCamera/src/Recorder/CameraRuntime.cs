using Garvora.Device;

namespace Garvora.Camera.Recorder;

public sealed class CameraRuntime
{
    /// <summary>
    /// RecordingRequested, ConfigVersion, byte counts, LastError, RestartRequested, Bridge and
    /// AvailableDevices survive a reset, so what the user asked for and the last error stay
    /// visible.
    /// </summary>
    public void Reset()
    {
        ServiceRunning.Value = false;
        Recording.Value = false;
        CurrentSegmentStartMs.Value = null;
        HttpPort.Value = null;
        LiveAvailable.Value = false;
        LastMotionMs.Value = null;
        RetryingInMs.Value = null;
        // Zero, not null, marks a service that has not started, since this cell is not nullable.
        ServiceStartMs.Value = 0;
    }
    public StateCell<bool> ServiceRunning { get; } = new(false);
    // Whether recording has been asked for; starts out true.
    public StateCell<bool> RecordingRequested { get; } = new(true);
    /// <summary>
    /// Bumps on every settings move and every completed apply.
    /// </summary>
    public StateCell<int> ConfigVersion { get; } = new(0);
    public StateCell<bool> Recording { get; } = new(false);
    public StateCell<long?> CurrentSegmentStartMs { get; } = new(null);
    public StateCell<long>  BytesUsed { get; } = new(0);
    public StateCell<long>  LimitBytes { get; } = new(0);
    public StateCell<int?>  HttpPort { get; } = new(null);
    public StateCell<string?> LastError { get; } = new(null);
    // How long until the next retry, so the tray can count it down.
    public StateCell<long?>   RetryingInMs { get; } = new(null);
    public StateCell<long>    ServiceStartMs { get; } = new(0);
    /// <summary>
    /// A long rather than a flag, so each new value can mark a separate restart request.
    /// </summary>
    public StateCell<long>    RestartRequested { get; } = new(0);
    /// <summary>
    /// Starts unpaired and offline, with no register time and no error.
    /// </summary>
    public StateCell<Registration> Bridge { get; } = new(new Registration(false, false, 0, null));
    // Whether the live endpoint still answers. Cleared with the port on reset.
    public StateCell<bool>    LiveAvailable { get; } = new(false);
    // When motion was last seen. Null until the first after a launch.
    public StateCell<long?>   LastMotionMs { get; } = new(null);
    public StateCell<IReadOnlyList<CameraDeviceInfo>> AvailableDevices { get; } = new(Array.Empty<CameraDeviceInfo>());

    public sealed record Registration(bool Paired = false, bool Online = false, long LastRegisterMs = 0,
        string? Error = null, string? Video = null);
}
