/*
 * Exercises the camera end to end against real processes: a CameraRig running the recorder, the
 * LAN bridge stub, and a Moto S3 endpoint. The first fact walks the camera's own TLS server
 * through certificate pinning, proxy-token checks, a range read, and a clip request that is cut
 * and uploaded to a bucket. The second pairs a camera through CameraAppModel and waits for its
 * registrar to announce it to the bridge. The third pairs a viewer and pulls live MJPEG frames and
 * recorded bytes through the bridge's relay. Request and DurationSeconds are shared helpers.
 * DurationSeconds runs ffprobe, so the ffmpeg tools must be on the path.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Camera;
using Garvora.Camera.Bridge;
using Garvora.Camera.Data;
using Garvora.Camera.Recorder;
using Garvora.Camera.Server;
using Garvora.Camera.Viewer;
using Garvora.Core.Platform;
using Garvora.Core.Storage;
using Garvora.Device.Bridge;
using Garvora.LanBridge.Stub;
using Garvora.Tests.Support;

namespace Garvora.Tests.Camera;

public class CameraJobTests
{
    [Fact]
    public async Task The_service_records_serves_segments_to_a_pinned_client_and_uploads_a_requested_clip()
    {
        await using var moto = await Moto.StartAsync();
        using var s3 = new HttpClient();
        (await s3.PutAsync(moto.Url + "clips", null)).EnsureSuccessStatusCode();
        await using var camera = await new CameraRig().StartAsync();
        // Start of the segment being recorded now. The clip window and the expected segment name
        // are both computed from it.
        var firstStart = camera.Runtime.CurrentSegmentStartMs.Value!.Value;
        // The pinned client must match this fingerprint, loaded or created from the rig's secrets.
        // The endpoints also require the current proxy token.
        var fingerprint = CameraTls.LoadOrCreate(camera.Secrets).Fingerprint;
        var token = camera.Prefs.ProxyTokens().Current;

        // A client that doesn't pin the camera's certificate gets no connection at all.
        using (var unpinned = new HttpClient())
            await Assert.ThrowsAsync<HttpRequestException>(() => unpinned.GetAsync(camera.BaseUrl + "/status"));

        // This client pins the camera's fingerprint, so the connection succeeds. Without the
        // x-proxy-token header, /recordings still answers 403.
        using var pinned = LanHttp.Client(fingerprint);
        using (var noToken = await pinned.GetAsync(camera.BaseUrl + "/recordings"))
            Assert.Equal(HttpStatusCode.Forbidden, noToken.StatusCode);
        using var list = Request(HttpMethod.Get, camera.BaseUrl + "/recordings", token);
        var recordings = RecordingsCodec.Parse(await (await pinned.SendAsync(list)).Content.ReadAsStringAsync());
        Assert.True(recordings.Recording);
        // Only the open segment exists yet, named from its start time by SegmentName.Of.
        var open = Assert.Single(recordings.Segments);
        Assert.Equal(SegmentName.Of(firstStart), open.File);

        using var range = Request(HttpMethod.Get, camera.BaseUrl + "/segment/" + open.File, token);
        // HTTP byte ranges are inclusive, so 0-31 asks for exactly 32 bytes and the server answers
        // 206.
        range.Headers.TryAddWithoutValidation("Range", "bytes=0-31");
        using var part = await pinned.SendAsync(range);
        Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
        Assert.Equal(32, (await part.Content.ReadAsByteArrayAsync()).Length);

        // Six seconds out of the first segment, uploaded to the bucket once the segment is finished.
        var clip = new JsonObject
        {
            ["eventId"] = "porch-1", ["fromMs"] = firstStart + 2_000, ["toMs"] = firstStart + 8_000,
            ["upload"] = new JsonObject { ["url"] = moto.Url + "clips/porch-1.mp4", ["headers"] = new JsonObject { ["Content-Type"] = "video/mp4" } },
        };
        using var post = Request(HttpMethod.Post, camera.BaseUrl + "/clip", token);
        post.Content = new StringContent(clip.ToJsonString(), Encoding.UTF8, "application/json");
        // Posting the job answers with a body containing queued and leaves one pending clip on the
        // service.
        Assert.Contains("queued", await (await pinned.SendAsync(post)).Content.ReadAsStringAsync());
        Assert.Equal(1, camera.Service.PendingClips);

        // Polls until the worker has drained the queue. The long limit covers waiting for the
        // segment to close, plus the cut and the upload.
        await CameraRig.Until(() => camera.Service.PendingClips == 0, 90);
        // Reads the object back with a SigV4-signed GET using the test credentials in us-east-1.
        // The host is set to Moto's authority so the signature matches the request sent.
        var signed = S3RequestSigner.Get("clips", "porch-1.mp4", new S3SigningCredentials("test", "test", null),
            "us-east-1", DateTimeOffset.UtcNow, host: moto.Url.Authority);
        // The signer builds an https URL while Moto listens on plain http, so only the scheme is
        // swapped and the signed headers are copied unchanged.
        using var read = new HttpRequestMessage(HttpMethod.Get, signed.Url.Replace("https://", "http://"));
        foreach (var (name, value) in signed.Headers) read.Headers.TryAddWithoutValidation(name, value);
        using var uploaded = await s3.SendAsync(read);
        Assert.Equal(HttpStatusCode.OK, uploaded.StatusCode);
        var file = Path.Combine(camera.Dir, "fetched.mp4");
        await File.WriteAllBytesAsync(file, await uploaded.Content.ReadAsByteArrayAsync());
        // Stream copy starts at the keyframe at or before the window: at most a second early.
        Assert.InRange(DurationSeconds(file), 5.5, 7.5);
        // The finished segment is tagged with the motion the device saw while it ran.
        Assert.True(new MotionIndex(camera.Service.SegmentsDir).Get(open.File));
    }

    [Fact]
    public async Task A_camera_paired_through_the_app_model_registers_with_the_bridge()
    {
        await using var bridge = await LanBridgeStub.StartAsync();
        await using var camera = await new CameraRig().StartAsync();
        // The model drives which screen shows from mode, sign-in and pairing. Camera mode starts
        // at SignIn, and skipping sign-in leads to Pair.
        using var model = new CameraAppModel(camera.Prefs, camera.Runtime, new LanCertWatch());
        model.SetMode(AppMode.Camera);
        Assert.Equal(CameraScreenKind.SignIn, model.Screen(cameraGranted: true));
        model.SkipSignIn();
        Assert.Equal(CameraScreenKind.Pair, model.Screen(cameraGranted: true));

        // A wrong PIN is told as such, not as a network error.
        await model.PairBridge(bridge.Host, bridge.Port, "000000");
        // The confirm step still runs after a bad PIN. The failure is read from model.Pair as
        // InvalidPin, not thrown.
        await model.ConfirmBridgeFingerprint(true);
        Assert.Equal(LanPairError.InvalidPin, model.Pair.Value.Error);
        // The right PIN returns a confirmation carrying the bridge's fingerprint. model.Bridge is
        // set only once that fingerprint is confirmed.
        await model.PairBridge(bridge.Host, bridge.Port, "123456");
        Assert.Equal(bridge.Fingerprint, model.Pair.Value.Confirm!.Fingerprint);
        await model.ConfirmBridgeFingerprint(true);
        Assert.Equal(bridge.Fingerprint, model.Bridge.Value!.Fingerprint);
        Assert.Equal(CameraScreenKind.Camera, model.Screen(cameraGranted: true));

        // The new pairing restarts the pipeline, whose registrar announces the camera's TLS server.
        await CameraRig.Until(() => camera.Runtime.Bridge.Value.Online, 30);
        // A camera online at the bridge maps to VideoStatus.Secure.
        Assert.Equal(VideoStatus.Secure, CameraAppModel.VideoStatusOf(camera.Runtime.Bridge.Value));
        // Listing from the bridge shows the single camera, named Porch, online, with tls video.
        var listed = await new Garvora.Camera.Viewer.BridgeViewerClient().ListCamerasAsync(model.Bridge.Value);
        var entry = Assert.Single(listed);
        Assert.Equal(("Porch", true, "tls"), (entry.Name, entry.Online, entry.Video));
    }

    [Fact]
    public async Task The_viewer_steps_from_the_camera_list_to_live_and_a_recorded_clip_and_back()
    {
        await using var bridge = await LanBridgeStub.StartAsync();
        await using var camera = await new CameraRig().StartAsync();
        // The camera announces itself on this machine's loopback address (its LAN address would
        // take the bridge's relay off this machine).
        var cameraSide = new CameraPrefs(Path.Combine(camera.Dir, "registrar"), camera.Secrets);
        var pairing = await new BridgePairingClient().PairAsync(bridge.Host, bridge.Port, "123456", bridge.Fingerprint);
        cameraSide.SetBridgeConfig(Assert.IsType<LanPairOutcome<BridgeConfig>.Success>(pairing).Pair);
        var cameraId = camera.Prefs.InstallDeviceId();
        // Registers once with the rig's current HTTP port, its TLS fingerprint and the loopback
        // address. It uses a fresh CameraRuntime rather than the rig's.
        await new BridgeRegistrar(cameraSide, new CameraRuntime(), cameraId, () => camera.Runtime.HttpPort.Value,
            () => CameraTls.LoadOrCreate(camera.Secrets).Fingerprint, lanIp: _ => "127.0.0.1").RegisterOnceAsync();

        // The viewer has its own prefs directory and an in-memory secret store, so its pairing is
        // kept apart from the camera's.
        var viewerPrefs = new CameraPrefs(Path.Combine(camera.Dir, "viewer"), new MemorySecretStore());
        using var viewer = new CameraAppModel(viewerPrefs, new CameraRuntime(), new LanCertWatch());
        viewer.SetMode(AppMode.Viewer);
        viewer.SkipSignIn();
        // In viewer mode the pair screen is reached even without camera permission.
        Assert.Equal(CameraScreenKind.Pair, viewer.Screen(cameraGranted: false));
        await viewer.PairBridge(bridge.Host, bridge.Port, "123456");
        await viewer.ConfirmBridgeFingerprint(true);
        await viewer.RefreshCamerasAsync();
        Assert.Equal(CameraScreenKind.ViewerList, viewer.Screen(cameraGranted: false));
        var cam = Assert.Single(viewer.Viewer.Value.Cameras!);
        // A null block means nothing stops the viewer from opening this camera.
        Assert.Null(CameraAppModel.ViewerBlockOf(cam));

        // Selecting a camera moves to the detail screen; clearing the selection returns to the
        // list.
        viewer.SelectedCamera.Value = cam;
        Assert.Equal(CameraScreenKind.ViewerDetail, viewer.Screen(cameraGranted: false));
        // The paired bridge config's own client carries every relay request below.
        using var http = viewer.Bridge.Value!.Client();

        // The live picture: the camera's MJPEG stream through the bridge's relay, frame by frame.
        using (var live = Request(HttpMethod.Get, viewer.LiveUrl(cameraId)!, null))
        {
            // Relay requests authenticate with the bridge token as a Bearer header. That is why
            // Request is given no proxy token.
            live.Headers.TryAddWithoutValidation("Authorization", "Bearer " + viewer.Bridge.Value.Token);
            // ResponseHeadersRead returns once the headers arrive, so the never-ending MJPEG body
            // is read as a stream instead of being buffered.
            using var streamed = await http.SendAsync(live, HttpCompletionOption.ResponseHeadersRead);
            Assert.Equal(HttpStatusCode.OK, streamed.StatusCode);
            // The multipart boundary is taken from the response's Content-Type and lets the reader
            // split frames.
            var reader = new MjpegStreamReader(await streamed.Content.ReadAsStreamAsync(),
                MjpegStreamReader.BoundaryOf(streamed.Content.Headers.ContentType?.ToString())!);
            byte[][] frames = [reader.NextFrame()!, reader.NextFrame()!];
            Assert.All(frames, jpeg => Assert.Equal([0xFF, 0xD8, 0xFF], jpeg[..3]));
            // Two differing frames show the picture is live rather than one repeated image.
            Assert.NotEqual(frames[0], frames[1]);
        }

        await viewer.LoadRecordingsAsync(cameraId);
        var segment = Assert.Single(viewer.Recordings.Value);

        // The recorded clip plays through the bridge's relay to the camera.
        using var get = Request(HttpMethod.Get, viewer.SegmentUrl(cameraId, segment.File)!, null);
        get.Headers.TryAddWithoutValidation("Authorization", "Bearer " + viewer.Bridge.Value.Token);
        // Asks for the first eight bytes. In an MP4 file, bytes four to eight hold the first box
        // type, ftyp, so this proves real segment data came through the relay.
        get.Headers.TryAddWithoutValidation("Range", "bytes=0-7");
        using var played = await http.SendAsync(get);
        Assert.Equal(HttpStatusCode.PartialContent, played.StatusCode);
        Assert.Equal("ftyp", Encoding.ASCII.GetString((await played.Content.ReadAsByteArrayAsync())[4..8]));

        viewer.SelectedCamera.Value = null;
        Assert.Equal(CameraScreenKind.ViewerList, viewer.Screen(cameraGranted: false));
    }

    /// <summary>
    /// Adds x-proxy-token only when a token is given. Relay requests pass null and authenticate
    /// through the bridge instead.
    /// </summary>
    internal static HttpRequestMessage Request(HttpMethod method, string url, string? proxyToken)
    {
        var req = new HttpRequestMessage(method, url);
        if (proxyToken is not null) req.Headers.TryAddWithoutValidation("x-proxy-token", proxyToken);
        return req;
    }

    /// <summary>
    /// Has ffprobe print the container duration as a bare number, then parses it with the invariant
    /// culture so the decimal point reads the same in any locale. Output that isn't a number makes
    /// Parse throw.
    /// </summary>
    internal static double DurationSeconds(string file)
    {
        var psi = new ProcessStartInfo("ffprobe", ["-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", file])
        { RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        var text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return double.Parse(text.Trim(), System.Globalization.CultureInfo.InvariantCulture);
    }
}
