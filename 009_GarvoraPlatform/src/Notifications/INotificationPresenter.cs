namespace Garvora.Platform.Notifications;

/// <summary>
/// Показывает и снимает тосты ОС.
/// </summary>
public interface INotificationPresenter
{
    /// <summary>
    /// Remove takes the same tag and group pair that Show used.
    /// </summary>
    void Show(string toastXml, string tag, string group, DateTimeOffset? expiresAt);
    void Remove(string tag, string group);
}
