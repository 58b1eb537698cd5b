using System.Net.Http;
using Garvora.Auth;
using Garvora.Core.Net;
using Garvora.Core.Platform;
using Garvora.Mail.Api;
using Garvora.Mail.Store;
using Garvora.Mail.UI.Core;
using Garvora.Mail.UI.Strings;
using Garvora.Platform.Notifications;
using Garvora.Voice;
using Garvora.Voice.Windows;

namespace Garvora.App;

/// <summary>
/// What the start composes beside the assistant once signed in: the desktop's notifications on Windows (toasts through
/// <see cref="WindowsToastPresenter"/>, push over <see cref="WnsPushProvider"/>, mail arrivals shaped by
/// <see cref="MailPushModel"/> under the mail notify settings), and the opener of the in-app links an assistant's answer
/// carries (<see cref="AssistantLinks"/>, in the brand's admin web console through <see cref="WindowsExternalLinkOpener"/>).
/// </summary>
internal static class AppStartParts
{
    /// <summary>The surface toasts launch under: the protocol the program registers for itself.</summary>
    private const string ToastSurface = "app";
    private const string Aumid = "Garvora.App";

    /// <summary>The notifications over the signed-in session, this installation's push registration and the mail notify
    /// settings' load started.</summary>
    public static AppNotifications Notifications(AuthServices auth, AppDataLayout layout, HttpClient http, string appVersion,
        Func<MailStore> mail)
    {
        var notifications = new AppNotifications(auth.Sessions, new WindowsToastPresenter(Aumid, "Garvora"), center => new WnsPushProvider(center),
            layout.Root, http, appVersion, data => MailNotification(data, mail().State.Notify), ToastSurface,
            auth.Sessions.CloudWsEnabled ? new GarvoraWebSocketClient(auth.Sessions, () => auth.Sessions.WsUrl) : null);
        _ = notifications.RegisterAsync();
        _ = mail().LoadNotifyAsync();
        return notifications;
    }

    /// <summary>A mail arrival as its notification, as the mail notify settings say: none for a mailbox whose mode is off;
    /// the sender and subject only with the full preview, the mailbox's name not without a preview.</summary>
    public static AppNotification? MailNotification(IReadOnlyDictionary<string, string> data, MailNotifySettings? settings)
    {
        if (MailPushModel.Parse(data) is not { } arrival || settings?.ModeFor(arrival.MailboxId) == MailNotifyModes.Off) return null;
        var preview = settings?.Prefs.Preview ?? "full";
        var toast = MailPushModel.Toast(preview == "none" ? arrival with { MailboxName = "" } : arrival,
            new MailPushTexts(MailStrings.PushNewEmail, box => MailStrings.PushNewEmailIn(box)), showPreview: preview == "full");
        return AppNotification.FromData(toast.LaunchData, toast.CollapseKey) with { Title = toast.Title, Body = toast.Body };
    }

    /// <summary>An answer's in-app link opened in the admin web console of the session's brand, in the browser.</summary>
    public static Action<AnswerLinkItem> AnswerLinkOpener(Func<string?> adminWebBase, Func<string> locale) => link =>
    {
        if (AssistantLinks.BuildWebAdminUrl(adminWebBase(), locale(), link.Url) is { } url) WindowsExternalLinkOpener.Instance.OpenUrl(url);
    };
}
