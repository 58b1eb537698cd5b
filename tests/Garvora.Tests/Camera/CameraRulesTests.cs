/*
 * Checks camera rules against real ffmpeg runs. A source that gives no video must surface an error
 * and schedule a retry from RetryBackoff. ClipWorker must settle clip jobs differently for a
 * window with no footage, a refused upload and a segment that can't be cut. A remote config POST
 * over the pinned LAN client must keep only the values that name a known option. The Ffmpeg helper
 * renders real test video for the clip cases and fails the test on a non-zero exit.
 */
using System.Diagnostics;
using System.Text;
using Garvora.Camera.Clips;
using Garvora.Camera.Data;
using Garvora.Camera.Recorder;
using Garvora.Camera.Server;
using Garvora.Device.Bridge;
using Garvora.Tests.Support;

namespace Garvora.Tests.Camera;

public class CameraRulesTests
{
    [Fact]
    public async Task A_camera_that_gives_no_video_is_reported_and_retried_on_the_backoff_ladder()
    {
        // nosuchsource is not a lavfi source, so capture yields no frames and the service goes
        // into retry.
        await using var camera = new CameraRig("-f lavfi -i nosuchsource");
        camera.Service.Start();
        // Waits up to 20 seconds for a retry to be scheduled.
        await CameraRig.Until(() => camera.Runtime.RetryingInMs.Value is not null, 20);

        Assert.StartsWith("Camera failed to start: camera gave no video", camera.Runtime.LastError.Value);
        // The first retry takes attempt 0's delay from the ladder, and no HTTP port is opened
        // while the camera is down.
        Assert.Equal(RetryBackoff.DelayForAttempt(0), camera.Runtime.RetryingInMs.Value);
        Assert.Null(camera.Runtime.HttpPort.Value);
    }

    [Fact]
    public async Task Clip_jobs_fail_for_good_without_footage_or_on_a_refused_upload_and_retry_a_failed_cut()
    {
        await using var moto = await Moto.StartAsync();
        var dir = Directory.CreateTempSubdirectory("garvora-clips-").FullName;
        string segments = Path.Combine(dir, "segments"), clips = Path.Combine(dir, "clips");
        Directory.CreateDirectory(segments);
        // A finished three-second segment at t=1000 and a damaged one at t=4000.
        Ffmpeg("-f", "lavfi", "-i", "testsrc=size=320x240:rate=10", "-t", "3", "-c:v", "libx264", "-g", "10",
            Path.Combine(segments, SegmentName.Of(1_000)));
        // Four kilobytes of zeros under a segment name give the cutter a file it cannot decode.
        File.WriteAllBytes(Path.Combine(segments, SegmentName.Of(4_000)), new byte[4096]);
        var queue = new ClipQueue(clips);
        var protection = new ClipProtection(segments);
        // The clock is pinned at 100 000 ms, the same time later used to check which protected
        // windows are still active.
        var worker = new ClipWorker(segments, clips, queue, protection, () => 3_000, new ClipCutter().Cut,
            ClipUploader.Upload, now: () => 100_000);
        // A bucket that does not exist on the local S3 makes every upload be refused.
        var noBucket = moto.Url + "no-such-bucket/clip.mp4";
        // Footage spans about 1 000 to 7 000 ms, so gone (50 to 60 s) has none, refused falls
        // inside the good segment and damaged inside the zeroed one.
        foreach (var (id, from, to) in new[] { ("gone", 50_000L, 60_000L), ("refused", 1_500L, 2_500L), ("damaged", 4_500L, 5_500L) })
        {
            queue.Enqueue(new ClipRequest(id, from, to, noBucket, new Dictionary<string, string>()), 0);
            protection.Protect(id, from, to, 0);
        }

        // A single tick works through all three jobs.
        worker.Tick();

        Assert.Equal((ClipQueue.State.Failed, "no footage in window"), (queue.Get("gone")!.State, queue.Get("gone")!.Error));
        // A refused upload fails for good after its first attempt.
        Assert.Equal((ClipQueue.State.Failed, 1), (queue.Get("refused")!.State, queue.Get("refused")!.Attempts));
        // A failed cut stays pending, with its error recorded, so that it can be retried.
        Assert.Equal((ClipQueue.State.Pending, "cut failed"), (queue.Get("damaged")!.State, queue.Get("damaged")!.Error));
        // Only the job still pending keeps its window protected, and no half-cut clip is left to upload.
        Assert.Equal(["damaged"], protection.Active(100_000).Select(w => w.EventId));
        Assert.Empty(Directory.GetFiles(clips, "*.mp4"));
        Directory.Delete(dir, recursive: true);
    }

    [Fact]
    public async Task A_remote_edit_drops_values_that_name_no_known_option_and_keeps_those_settings()
    {
        await using var camera = await new CameraRig().StartAsync();
        camera.Prefs.Archive = ArchiveSize.G8;
        camera.Prefs.Lens = LensChoice.Front;
        camera.Prefs.BitrateMode = BitrateMode.Eco;
        camera.Prefs.MotionMode = MotionMode.Off;
        var before = camera.Prefs.Settings();
        // The client trusts only the certificate with the camera's own fingerprint, loaded from
        // the same secret store.
        using var pinned = LanHttp.Client(CameraTls.LoadOrCreate(camera.Secrets).Fingerprint);
        using var post = CameraJobTests.Request(HttpMethod.Post, camera.BaseUrl + "/config", camera.Prefs.ProxyTokens().Current);
        // None of the numbers or option names here match a known choice; only cameraName is a free
        // value.
        post.Content = new StringContent("""
            {"segmentSeconds":45,"archiveGib":32,"fps":25,"quality":"UHD","lens":"WIDE",
             "bitrateMode":"ULTRA","motionMode":"SMART","cameraName":"Gate"}
            """, Encoding.UTF8, "application/json");

        (await pinned.SendAsync(post)).EnsureSuccessStatusCode();

        // Only the name is taken; the unknown numbers and names leave their settings as they were.
        Assert.Equal(before with { Name = "Gate" }, camera.Prefs.Settings());
    }

    private static void Ffmpeg(params string[] args)
    {
        // -y lets ffmpeg overwrite the output, and the log level keeps the output to errors only.
        var psi = new ProcessStartInfo("ffmpeg", ["-hide_banner", "-loglevel", "error", "-y", .. args]);
        using var p = Process.Start(psi)!;
        p.WaitForExit();
        // A non-zero exit fails the test before any segment is used.
        Assert.Equal(0, p.ExitCode);
    }
}
