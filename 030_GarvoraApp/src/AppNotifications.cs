using System.IO;
using System.Net.Http;
using System.Text.Json.Nodes;
using Garvora.Auth.Session;
using Garvora.Business.Notify;
using Garvora.Core.Net;
using Garvora.Platform.Notifications;

namespace Garvora.App;

/// <summary>
/// The desktop's notifications, made at the start once signed in: one <see cref="NotificationCenter"/> that shows what
/// arrives through the presenter it is given, each delivery counted once by <see cref="PushInstallations"/> (this
/// installation registered at the backend's <c>/push/installations</c> with the push provider given), and the session's
/// socket, when it has one, bridged to it (<see cref="WsNotificationBridge"/>) and connected: an order, reservation or lead event becomes the business
/// notification <see cref="PushPresenter"/> words, a mail arrival what <paramref name="mail"/> makes of it.
/// </summary>
internal sealed class AppNotifications : IAsyncDisposable
{
    private readonly GarvoraWebSocketClient? _ws;
    private readonly WsNotificationBridge? _bridge;
    private readonly IPushProvider _push;

    public NotificationCenter Center { get; }
    public PushInstallations Installations { get; }

    /// <param name="provider">The push channel, made over the center its pushes are posted to.</param>
    /// <param name="mail">A mail arrival's notification (null: none), from the frame's data.</param>
    /// <param name="toastSurface">The surface whose protocol a toast launches.</param>
    /// <param name="socket">The session's socket, closed with the notifications.</param>
    public AppNotifications(SessionManager sessions, INotificationPresenter presenter, Func<NotificationCenter, IPushProvider> provider,
        string root, HttpClient http, string appVersion, Func<IReadOnlyDictionary<string, string>, AppNotification?> mail,
        string toastSurface, GarvoraWebSocketClient? socket)
    {
        IPushProvider? push = null;
        Directory.CreateDirectory(Path.Combine(root, "push"));
        Installations = new PushInstallations(new JsonFilePushStateStore(Path.Combine(root, "push", "state.json")),
            new PushApi(async ct => (await sessions.BrandAsync(ct)).ApiBase, sessions.CurrentIdTokenAsync, http),
            _ => Task.FromResult<IReadOnlyList<IPushProvider>>(push is null ? [] : [push]),
            async ct => await sessions.IsSignedInAsync(ct) && await sessions.CurrentOwnerIdAsync(ct) is { } owner
                && await sessions.CurrentUserSubAsync(ct) is { } sub
                ? PushIdentity.Of(sessions.CurrentCircuit.ToString(), sessions.Brand.Domain, owner, sub)
                : null,
            () => InstallationId(Path.Combine(root, "push", "installation-id")), BusinessPush.Surface, "garvora-windows", appVersion);
        Center = new NotificationCenter(toastSurface, presenter, Installations);
        push = _push = provider(Center);
        if (socket is null) return;
        _ws = socket;
        _bridge = new WsNotificationBridge(socket, Center, m => Of(m, mail));
        socket.Connect();
    }

    /// <summary>This installation registered for push (or its registration kept up to date).</summary>
    public Task<PushSyncResult> RegisterAsync(CancellationToken ct = default) => Installations.SyncAsync(ct: ct);

    /// <summary>Sign-out: this installation's registration at <c>/push/installations</c> removed and forgotten, then the
    /// session cleared by <paramref name="clearSession"/> (whatever the removal did).</summary>
    public Task SignOutAsync(Func<Task> clearSession) => Installations.SignOutAsync(clearSession);

    /// <summary>A socket frame as a notification: its data's plain values (its <c>type</c> the frame's where the data
    /// names none), a mail arrival through <paramref name="mail"/>, else a business event as <see cref="PushPresenter"/>
    /// words it, collapsed per target and counted once per event (<see cref="BusinessPush"/>); null for any other frame.</summary>
    public static AppNotification? Of(WsMessage m, Func<IReadOnlyDictionary<string, string>, AppNotification?> mail)
    {
        var data = new Dictionary<string, string>(StringComparer.Ordinal);
        if (m.Data is JsonObject o)
            foreach (var (key, value) in o)
                if (value is JsonValue v) data[key] = v.TryGetValue<string>(out var s) ? s : v.ToJsonString();
        data.TryAdd("type", m.Type);
        if (mail(data) is { } arrival) return arrival;
        if (PushPresenter.Present(data, new NotifyLabels()) is not { } notice) return null;
        if (BusinessPush.DedupKey(data["type"], notice) is { } once) data.TryAdd("eventId", "live:" + once);
        return AppNotification.FromData(data, BusinessPush.CollapseKey(notice)) with { Title = notice.Title, Body = notice.Body };
    }

    /// <summary>This installation's id, made once and kept in <paramref name="path"/>.</summary>
    private static string InstallationId(string path)
    {
        if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } id) return id;
        id = Guid.NewGuid().ToString("N");
        File.WriteAllText(path, id);
        return id;
    }

    public async ValueTask DisposeAsync()
    {
        _bridge?.Dispose();
        if (_ws is not null) await _ws.DisposeAsync();
        (_push as IDisposable)?.Dispose();
    }
}
