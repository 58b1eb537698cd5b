using Microsoft.Win32;
using Garvora.Core.Support;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace Garvora.Platform.Notifications;

/// <summary>
/// Показ toast в Windows через WinRT API, работающий одинаково и в packaged, и в
/// неupackaged процессе. Для неupackaged процесса перед первым показом регистрируется
/// AUMID под ключом HKCU — это обязательное условие, без него Show работает, но
/// toast в Центре уведомлений не появляется.
/// </summary>
public sealed class WindowsToastPresenter : INotificationPresenter
{
    private readonly bool _packaged;
    private readonly string _aumid;
    private readonly ICoreLog _log;
    private readonly Lazy<ToastNotifier> _notifier;
    // показанные тосты для Hide и счётчики revision по ключу group/tag
    private readonly Dictionary<string, ToastNotification> _shown = new(StringComparer.Ordinal);
    private readonly Dictionary<string, uint> _seq = new(StringComparer.Ordinal);

    public WindowsToastPresenter(string aumid, string displayName, string? iconPath = null,
        PackageIdentity? package = null, ICoreLog? log = null)
    {
        _packaged = (package ?? WindowsAppPaths.Package()).IsPackaged;
        _aumid = aumid;
        _log = log ?? NullCoreLog.Instance;
        // Registration happens in the constructor, before the notifier is first created, so the
        // AUMID exists by the first Show.
        if (!_packaged) RegisterAumid(aumid, displayName, iconPath);
        // Lazy defers creating the notifier until first use.
        _notifier = new Lazy<ToastNotifier>(() => _packaged
            ? ToastNotificationManager.CreateToastNotifier()
            : ToastNotificationManager.CreateToastNotifier(_aumid));
    }

    /// <summary>Отключены ли toast у приёмника</summary>
    public bool Disabled
    {
        get
        {
            // If the state cannot be read, toasts are treated as enabled, so a failed query never
            // stops a show.
            try { return _notifier.Value.Setting != NotificationSetting.Enabled; }
            catch (Exception ex)
            {
                _log.Warn("notify", "состояние уведомлений не прочитано", ex);
                return false;
            }
        }
    }

    /// <summary>Показать toast; <paramref name="expiresAt"/> — время истечения</summary>
    public void Show(string toastXml, string? tag, string? group, DateTimeOffset? expiresAt)
        => Show(toastXml, tag, group, expiresAt, null);

    /// <summary>
    /// То же с привязанными к тосту данными, из которых шаблон берёт свои значения
    /// </summary>
    public void Show(string toastXml, string? tag, string? group, DateTimeOffset? expiresAt,
        IReadOnlyDictionary<string, string>? data)
    {
        var doc = new XmlDocument();
        // Invalid XML throws from here; Show does not catch it, unlike Update and Remove.
        doc.LoadXml(toastXml);
        var toast = new ToastNotification(doc);
        if (!string.IsNullOrEmpty(tag)) toast.Tag = tag;
        if (!string.IsNullOrEmpty(group)) toast.Group = group;
        if (expiresAt is { } ex) toast.ExpirationTime = ex;
        // начальная revision 1 — Update затем её наращивает
        if (data is not null)
            toast.Data = new NotificationData(data.Select(kv => new KeyValuePair<string, string>(kv.Key, kv.Value)), 1);
        _notifier.Value.Show(toast);
        lock (_shown)
        {
            // A new Show under the same tag and group replaces the stored toast and resets its
            // revision to 1.
            _shown[Key(tag, group)] = toast;
            _seq[Key(tag, group)] = 1;
        }
    }

    /// <summary>Обновление данных показанного тоста: revision у Data каждый раз растёт</summary>
    public bool Update(string? tag, string? group, IReadOnlyDictionary<string, string> data)
    {
        uint revision;
        lock (_shown)
        {
            // A key never shown starts from 1, so the first Update sends revision 2, one above the
            // revision Show assigns.
            revision = (uint)((_seq.TryGetValue(Key(tag, group), out var last) ? (int)last : 1) + 1);
            _seq[Key(tag, group)] = revision;
        }
        try
        {
            var nd = new NotificationData(data.Select(kv => new KeyValuePair<string, string>(kv.Key, kv.Value)), revision);
            // With a null group the group-less overload is used; the revision is counted even if
            // the update fails.
            return group is null ? _notifier.Value.Update(nd, tag) == NotificationUpdateResult.Succeeded
                                 : _notifier.Value.Update(nd, tag, group) == NotificationUpdateResult.Succeeded;
        }
        catch (Exception ex) { _log.Warn("notify", "уведомление не обновлено", ex); return false; }
    }

    /// <summary>
    /// The unit separator keeps tag and group apart: group "a", tag "b" cannot collide with group
    /// "ab", tag empty.
    /// </summary>
    private static string Key(string? tag, string? group) => group + "\u001F" + tag;

    public void Remove(string? tag, string? group)
    {
        ToastNotification? toast;
        // Local state is cleared first, so a failed Hide or History removal does not leave a stale
        // entry.
        lock (_shown) { _shown.Remove(Key(tag, group), out toast); _seq.Remove(Key(tag, group)); }
        if (toast is not null)
        {
            try { _notifier.Value.Hide(toast); }
            catch (Exception ex) { _log.Warn("notify", "уведомление не скрыто", ex); }
        }
        try
        {
            // An unpackaged process has to name its AUMID to reach its own history; a null group
            // becomes the empty string there.
            if (_packaged) { if (group is null) ToastNotificationManager.History.Remove(tag!); else ToastNotificationManager.History.Remove(tag!, group); }
            else ToastNotificationManager.History.Remove(tag!, group ?? "", _aumid);
        }
        catch (Exception ex) { _log.Warn("notify", "уведомление не снято", ex); }
    }

    /// <summary>
    /// Регистрация AUMID под ключом HKCU\Software\Classes\AppUserModelId\{AUMID}
    /// со значением DisplayName и, если файл есть, IconUri
    /// </summary>
    public static void RegisterAumid(string aumid, string displayName, string? iconPath)
    {
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\AppUserModelId\" + aumid);
        key.SetValue("DisplayName", displayName);
        if (!string.IsNullOrEmpty(iconPath) && File.Exists(iconPath)) key.SetValue("IconUri", iconPath);
    }
}
