/*
 * Sends notifications from raw push JSON, WNS toast XML and ready-made objects through one path in
 * PostAsync. That path first decides whether the event is a first delivery, then raises Signal for
 * every arrival, and shows a toast only for first, visible notifications. The first-delivery check
 * is delegated to the push installations when they are supplied; otherwise it uses an in-memory
 * eventId map guarded by a lock. Dismiss and Activate use the same collapse-key tags and launch
 * parsing, keyed to this surface name.
 */
using Garvora.Core.Support;

namespace Garvora.Platform.Notifications;

/// <summary>
/// Tətbiqin bütün xəbərdarlıqlarının bir mərkəzi: normallaşma, idempotent göndərmə və toast.
/// </summary>
public sealed class NotificationCenter(
    string surface,
    INotificationPresenter presenter,
    PushInstallations? installations = null,
    Func<DateTimeOffset>? now = null,
    ICoreLog? log = null)
{
    public string Surface { get; } = surface;

    /// <summary>
    /// Teslim siqnalı — hər gələn bildirişdə çağırılır.
    /// </summary>
    public event Action<AppNotification>? Signal;

    public event Action<NotificationActivation>? Activated;

    readonly Lock _deliveryLock = new();
    // eventId → ilk çatdırılma anı (ms).
    Dictionary<string, long> _seen = new(StringComparer.Ordinal);

    ICoreLog Log { get; } = log ?? NullCoreLog.Instance;
    Func<DateTimeOffset> Now { get; } = now ?? (() => DateTimeOffset.UtcNow);

    public async Task<bool> PostAsync(AppNotification n, CancellationToken ct = default)
    {
        bool first;
        // When installations are supplied, they do the duplicate check and the local _seen map is
        // left unused.
        if (installations is { } i)
        {
            first = await i.OnPushAsync(n.Data, ct).ConfigureAwait(false);
        }
        else
        {
            lock (_deliveryLock)
            {
                // FirstDelivery returns a store that replaces _seen, and the swap happens inside
                // the lock so two concurrent posts cannot both treat the same eventId as new.
                var (isFirst, store) = PushRules.FirstDelivery(_seen, n.EventId, Now().ToUnixTimeMilliseconds());
                first = isFirst;
                _seen = store;
            }
        }

        // Signal fires even for duplicates and for data-only notifications with no title or body,
        // so listeners see every arrival.
        Signal?.Invoke(n);

        if (!first || !n.Visible) return false;

        try
        {
            // Example: an ExpiresIn of 10 minutes posted at 12:00 UTC gives an expiry of 12:10,
            // and no TTL passes null.
            var expiresAt = n.ExpiresIn is { } ttl ? Now() + ttl : (DateTimeOffset?)null;
            presenter.Show(
                ToastXml.Build(Surface, n),
                NotificationTag.For(n.CollapseKey),
                NotificationTag.GroupFor(n.CollapseKey),
                expiresAt);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("notify", $"toast не показан ({n.Type})", ex);
            return false;
        }
    }

    public Task<bool> PostRawAsync(string json, CancellationToken ct = default)
    {
        var notification = AppNotification.FromRaw(json);
        return notification is null ? Task.FromResult(false) : PostAsync(notification, ct);
    }

    public Task<bool> PostWnsToastAsync(string toastXml, CancellationToken ct = default)
    {
        // A toast whose launch attribute does not parse for this surface is rejected before the
        // duplicate check or Signal.
        var activation = NotificationLaunch.Parse(ToastXml.LaunchOf(toastXml), Surface);
        if (activation is null) return Task.FromResult(false);

        var (title, body) = ToastXml.TextsOf(toastXml);
        return PostAsync(AppNotification.FromData(activation.Data) with { Title = title, Body = body }, ct);
    }

    public void Dismiss(string? collapseKey)
    {
        var tag = NotificationTag.For(collapseKey);
        // When no tag is derived from the collapse key, nothing is removed.
        if (tag is not null) presenter.Remove(tag, NotificationTag.GroupFor(collapseKey));
    }

    public bool Activate(string? launchArg)
    {
        var activation = NotificationLaunch.Parse(launchArg, Surface);
        if (activation is null) return false;

        Activated?.Invoke(activation);
        return true;
    }
}
