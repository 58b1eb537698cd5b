namespace Garvora.Platform.Notifications;

/// <summary>
/// Выставление toast-уведомлений.
/// </summary>
public interface INotificationPresenter
{
    /// <summary>
    /// Выводит уведомление из полезной нагрузки Toast.
    /// <paramref name="tag"/> и <paramref name="group"/> помечают
    /// уведомление для последующего удаления.
    /// </summary>
    /// <param name="expiresAt">Срок актуальности уведомления.</param>
    void Show(string toastXml, string tag, string group, DateTimeOffset? expiresAt);

    /// <summary>Удаляет ранее выставленное уведомление по тегу и группе.</summary>
    void Remove(string tag, string group);
}
