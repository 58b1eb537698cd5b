/*
 * Exposes the mail assembly's UI strings as typed members that all read from one shared
 * GarvoraStringTable. The table is built once in a static field from the assembly, a resource base
 * name and the app id "mail". A module initializer hands it to GarvoraStrings.Register when the
 * module loads, so the table is registered before any member of this class is first used. Each
 * parameterless property calls Table.Get with a constant from the nested Keys class on every read.
 * Each method calls Table.Format with name/value tuples whose names are the placeholders. AllKeys
 * repeats the key names as separate literals, and nothing ties it to Keys at compile time, so the
 * two lists must be kept in step by hand.
 */
using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

namespace Garvora.Mail.UI.Strings;

/// <summary>
/// Статически типизированные ключи UI-строк Garvora.Mail.
/// </summary>
/// <remarks>
/// <para>
/// Использование: <c>MailStrings.MsgReply</c>;
/// параметры — методом, чьи параметры ровно совпадают с плейсхолдерами
/// (например <c>MailStrings.ComposeInvalidRecipient("x")</c>).
/// </para>
/// </remarks>
public static class MailStrings
{
    /// <summary>
    /// Таблица ключей сборки (приложение <c>mail</c>).
    /// </summary>
    public static readonly GarvoraStringTable Table = new(typeof(MailStrings).Assembly,
        "Garvora.Mail.UI.Strings.MailStrings", "mail");

    /// <summary>
    /// Регистрация таблицы при загрузке сборки.
    /// </summary>
    [ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);
    /// <summary>Все ключи ресурса.</summary>
    public static readonly string[] AllKeys =
    [
        "WinCopy", "WinLoadMore", "WinSelectMessage", "WinUploading", "CommonMail", "CommonBack", "CommonClose", "CommonCancel", "CommonRetry", "CommonRefresh", "CommonMore", "CommonUndo", "CommonOpenInBrowser", "CommonLoading", "CommonMe", "CommonToday", "CommonYesterday", "ViewInbox", "ViewSnoozed", "ViewSent", "ViewScheduled", "ViewDrafts", "ViewTrash", "ViewFolders", "ViewLabels", "ViewMailboxes", "ViewUnrouted", "ViewSharedToMe", "ViewShowFolders", "ViewHideFolders", "ViewChooseMailbox", "ListSearchHint", "ListSearchClear", "ListFilterUnread", "ListFilterAttachments", "ListFilterFlagged", "ListSearchMore", "ListSearchedUpTo", "ListSearchLocal", "ListEmptyInbox", "ListEmptyView", "ListEmptySearch", "ListEmptyTrash", "ListNoMailboxes", "ListIndexCapped", "ListOffline", "ListOfflineNoTime", "ListLoadError", "ListReadAll", "ListEmptyTrashAction", "ListEmptyTrashConfirm", "ListCompose", "ListNoSubject", "ListNoSender", "ListDraftBadge", "ListScheduledFor", "ListUnschedule", "ListLocalDraft", "ListUnread", "ListAttachmentsMark", "ListUnroutedWeb", "ListSharedToMeWeb", "ListSelectMessage", "ListResetFilters", "ListNotifications", "ListUnreadCount", "ListSelected", "ListUpdatedAt", "MsgReply", "MsgReplyAll", "MsgForward", "MsgTrash", "MsgRestore", "MsgDeleteForever", "MsgDeleteForeverConfirm", "MsgMarkUnread", "MsgMarkRead", "MsgFlag", "MsgUnflag", "MsgTags", "MsgSnooze", "MsgSnoozeLaterToday", "MsgSnoozeTomorrow", "MsgSnoozeNextWeek", "MsgSnoozePick", "MsgUnsnooze", "MsgSnoozedUntil", "MsgMove", "MsgMoveToInbox", "MsgTranslate", "MsgTranslatedFrom", "MsgTranslated", "MsgTranslatedPart", "MsgShowOriginal", "MsgShowImages", "MsgImagesBlocked", "MsgDetails", "MsgFrom", "MsgTo", "MsgCc", "MsgDate", "MsgReplyToAddress", "MsgDeliveredTo", "MsgAuthWarning", "MsgSentBy", "MsgSentByOwner", "MsgDeliveryDelivered", "MsgDeliveryBounced", "MsgDeliveryComplaint", "MsgShowQuoted", "MsgHideQuoted", "MsgNoBody", "MsgNoViewer", "MsgAdaptDark", "MsgLinkConfirmTitle", "MsgLinkOpen", "MsgLinkTextDiffers", "MsgPhoneConfirm", "MsgDeleted", "MsgPrevious", "MsgNext", "MsgShowAsText", "MsgShowFormatted", "MsgAllAttachments", "MsgToShort", "MsgMoreCount", "MsgCall", "MsgTranslating", "MsgLinkBlocked", "ComposeNewMessage", "ComposeReplyTitle", "ComposeForwardTitle", "ComposeFrom", "ComposeTo", "ComposeCc", "ComposeAddCc", "ComposeSubject", "ComposeBodyHint", "ComposeSend", "ComposeSending", "ComposeSaveDraft", "ComposeDiscard", "ComposeDiscardConfirm", "ComposeDraftSaved", "ComposeDraftSaving", "ComposeAttach", "ComposeAttachHint", "ComposeTakePhoto", "ComposeRemoveAttachment", "ComposeReplyOnly", "ComposeSignature", "ComposeQuoteHeader", "ComposeShowQuote", "ComposeForwardSeparator", "ComposeNoRecipients", "ComposeInvalidRecipient", "ComposeUnsentDraftsOnExit", "ComposeAttachPhoto", "ComposeAttachFile", "ComposeCancelUpload", "ComposeAttachLimits", "ComposeUploadsPending", "ComposeNoFromAddress", "ComposeFromLocalHint", "ComposeChooseFrom", "ComposeFromOwnMask", "ComposeFromByServer", "ComposeCollapsedSummary", "ComposeShowHeader", "ComposeHideHeader", "ComposeHideQuote", "ComposeDraftLocal", "ComposeDraftFailed", "AttTitle", "AttCount", "AttOpen", "AttSave", "AttShare", "AttDownloadAll", "AttDownloading", "AttNoRight", "AttNoApp", "AttSaved", "AttSaveFailed", "NoticeMovedToTrash", "NoticeRestored", "NoticeDeletedForever", "NoticeSnoozed", "NoticeMoved", "NoticeSent", "NoticeDraftSaved", "NoticeSavedOffline", "NoticeLocalDraftUploaded", "NoticeForwardTooLarge", "TagImportant", "TagClient", "TagPartner", "TagMoney", "TagContract", "TagTodo", "TagDone", "TagQuestion", "TagIdea", "TagSpam", "ErrGeneric", "ErrServiceDown", "ErrNetwork", "ErrUnauthorized", "ErrEmployeeInactive", "ErrForbidden", "ErrForbiddenRead", "ErrForbiddenAttachments", "ErrForbiddenOrganize", "ErrForbiddenTrash", "ErrForbiddenPurge", "ErrForbiddenReply", "ErrForbiddenCompose", "ErrForbiddenContacts", "ErrReplyOutsideThread", "ErrMailboxDisabled", "ErrMailboxNotFound", "ErrMessageNotFound", "ErrAttachmentNotFound", "ErrAttachmentTypeBlocked", "ErrAttachmentTooLarge", "ErrAttachmentTotalTooLarge", "ErrAttachmentLimit", "ErrUploadFailed", "ErrDownloadFailed", "ErrRecipientSuppressed", "ErrRecipientSuppressedGeneric", "ErrRecipientLimit", "ErrInvalidRecipient", "ErrQuotaExceeded", "ErrRateLimited", "ErrNotInTrash", "ErrNotIncoming", "ErrInvalidSnooze", "ErrAiBudgetExhausted", "ErrArchiveTooManyFiles", "ErrArchiveTooLarge", "ErrWithCode", "PushEntry", "PushChannelName", "PushChannelDescription", "PushNewEmail", "PushNewEmailIn", "PushNewEmails", "PushMarkRead", "SettingsTitle", "SettingsBack", "SettingsThisDevice", "SettingsThisDeviceHint", "SettingsSystemOff", "SettingsSystemOpen", "SettingsMailboxesTitle", "SettingsModeAll", "SettingsModeInbox", "SettingsModeOff", "SettingsPreview", "SettingsPreviewHint", "SettingsUnsupported", "SettingsNoMailboxes", "SettingsLoadError", "SettingsRetry", "SettingsSaveError", "SettingsOpenWeb", "SettingsOpenWebHint", "WinShortcuts", "WinSelected", "WinClearSelection", "WinDropFiles", "WinInstallWebView", "WinSaveAs", "WinExpandFolders", "WinCollapseFolders", "WinSplitter", "WinDenseRows", "WinThisDeviceHint", "WinSystemOff"
    ];

    // -- Плоский API: XAML/биндинги обращаются как MailStrings.<Key>. --
    /// <inheritdoc cref="Keys.WinCopy"/>
    public static string WinCopy => Table.Get(Keys.WinCopy);
    /// <inheritdoc cref="Keys.WinLoadMore"/>
    public static string WinLoadMore => Table.Get(Keys.WinLoadMore);
    /// <inheritdoc cref="Keys.WinSelectMessage"/>
    public static string WinSelectMessage => Table.Get(Keys.WinSelectMessage);
    /// <inheritdoc cref="Keys.WinUploading"/>
    public static string WinUploading => Table.Get(Keys.WinUploading);
    /// <inheritdoc cref="Keys.CommonMail"/>
    public static string CommonMail => Table.Get(Keys.CommonMail);
    /// <inheritdoc cref="Keys.CommonBack"/>
    public static string CommonBack => Table.Get(Keys.CommonBack);
    /// <inheritdoc cref="Keys.CommonClose"/>
    public static string CommonClose => Table.Get(Keys.CommonClose);
    /// <inheritdoc cref="Keys.CommonCancel"/>
    public static string CommonCancel => Table.Get(Keys.CommonCancel);
    /// <inheritdoc cref="Keys.CommonRetry"/>
    public static string CommonRetry => Table.Get(Keys.CommonRetry);
    /// <inheritdoc cref="Keys.CommonRefresh"/>
    public static string CommonRefresh => Table.Get(Keys.CommonRefresh);
    /// <inheritdoc cref="Keys.CommonMore"/>
    public static string CommonMore => Table.Get(Keys.CommonMore);
    /// <inheritdoc cref="Keys.CommonUndo"/>
    public static string CommonUndo => Table.Get(Keys.CommonUndo);
    /// <inheritdoc cref="Keys.CommonOpenInBrowser"/>
    public static string CommonOpenInBrowser => Table.Get(Keys.CommonOpenInBrowser);
    /// <inheritdoc cref="Keys.CommonLoading"/>
    public static string CommonLoading => Table.Get(Keys.CommonLoading);
    /// <inheritdoc cref="Keys.CommonMe"/>
    public static string CommonMe => Table.Get(Keys.CommonMe);
    /// <inheritdoc cref="Keys.CommonToday"/>
    public static string CommonToday => Table.Get(Keys.CommonToday);
    /// <inheritdoc cref="Keys.CommonYesterday"/>
    public static string CommonYesterday => Table.Get(Keys.CommonYesterday);
    /// <inheritdoc cref="Keys.ViewInbox"/>
    public static string ViewInbox => Table.Get(Keys.ViewInbox);
    /// <inheritdoc cref="Keys.ViewSnoozed"/>
    public static string ViewSnoozed => Table.Get(Keys.ViewSnoozed);
    /// <inheritdoc cref="Keys.ViewSent"/>
    public static string ViewSent => Table.Get(Keys.ViewSent);
    /// <inheritdoc cref="Keys.ViewScheduled"/>
    public static string ViewScheduled => Table.Get(Keys.ViewScheduled);
    /// <inheritdoc cref="Keys.ViewDrafts"/>
    public static string ViewDrafts => Table.Get(Keys.ViewDrafts);
    /// <inheritdoc cref="Keys.ViewTrash"/>
    public static string ViewTrash => Table.Get(Keys.ViewTrash);
    /// <inheritdoc cref="Keys.ViewFolders"/>
    public static string ViewFolders => Table.Get(Keys.ViewFolders);
    /// <inheritdoc cref="Keys.ViewLabels"/>
    public static string ViewLabels => Table.Get(Keys.ViewLabels);
    /// <inheritdoc cref="Keys.ViewMailboxes"/>
    public static string ViewMailboxes => Table.Get(Keys.ViewMailboxes);
    /// <inheritdoc cref="Keys.ViewUnrouted"/>
    public static string ViewUnrouted => Table.Get(Keys.ViewUnrouted);
    /// <inheritdoc cref="Keys.ViewSharedToMe"/>
    public static string ViewSharedToMe => Table.Get(Keys.ViewSharedToMe);
    /// <inheritdoc cref="Keys.ViewShowFolders"/>
    public static string ViewShowFolders => Table.Get(Keys.ViewShowFolders);
    /// <inheritdoc cref="Keys.ViewHideFolders"/>
    public static string ViewHideFolders => Table.Get(Keys.ViewHideFolders);
    /// <inheritdoc cref="Keys.ViewChooseMailbox"/>
    public static string ViewChooseMailbox => Table.Get(Keys.ViewChooseMailbox);
    /// <inheritdoc cref="Keys.ListSearchHint"/>
    public static string ListSearchHint => Table.Get(Keys.ListSearchHint);
    /// <inheritdoc cref="Keys.ListSearchClear"/>
    public static string ListSearchClear => Table.Get(Keys.ListSearchClear);
    /// <inheritdoc cref="Keys.ListFilterUnread"/>
    public static string ListFilterUnread => Table.Get(Keys.ListFilterUnread);
    /// <inheritdoc cref="Keys.ListFilterAttachments"/>
    public static string ListFilterAttachments => Table.Get(Keys.ListFilterAttachments);
    /// <inheritdoc cref="Keys.ListFilterFlagged"/>
    public static string ListFilterFlagged => Table.Get(Keys.ListFilterFlagged);
    /// <inheritdoc cref="Keys.ListSearchMore"/>
    public static string ListSearchMore => Table.Get(Keys.ListSearchMore);
    /// <summary>List searched up to — параметры: <c>date</c>.</summary>
    public static string ListSearchedUpTo(object date) => Table.Format(Keys.ListSearchedUpTo, ("date", date));
    /// <inheritdoc cref="Keys.ListSearchLocal"/>
    public static string ListSearchLocal => Table.Get(Keys.ListSearchLocal);
    /// <inheritdoc cref="Keys.ListEmptyInbox"/>
    public static string ListEmptyInbox => Table.Get(Keys.ListEmptyInbox);
    /// <inheritdoc cref="Keys.ListEmptyView"/>
    public static string ListEmptyView => Table.Get(Keys.ListEmptyView);
    /// <inheritdoc cref="Keys.ListEmptySearch"/>
    public static string ListEmptySearch => Table.Get(Keys.ListEmptySearch);
    /// <inheritdoc cref="Keys.ListEmptyTrash"/>
    public static string ListEmptyTrash => Table.Get(Keys.ListEmptyTrash);
    /// <inheritdoc cref="Keys.ListNoMailboxes"/>
    public static string ListNoMailboxes => Table.Get(Keys.ListNoMailboxes);
    /// <inheritdoc cref="Keys.ListIndexCapped"/>
    public static string ListIndexCapped => Table.Get(Keys.ListIndexCapped);
    /// <summary>List offline — параметры: <c>time</c>.</summary>
    public static string ListOffline(object time) => Table.Format(Keys.ListOffline, ("time", time));
    /// <inheritdoc cref="Keys.ListOfflineNoTime"/>
    public static string ListOfflineNoTime => Table.Get(Keys.ListOfflineNoTime);
    /// <inheritdoc cref="Keys.ListLoadError"/>
    public static string ListLoadError => Table.Get(Keys.ListLoadError);
    /// <inheritdoc cref="Keys.ListReadAll"/>
    public static string ListReadAll => Table.Get(Keys.ListReadAll);
    /// <inheritdoc cref="Keys.ListEmptyTrashAction"/>
    public static string ListEmptyTrashAction => Table.Get(Keys.ListEmptyTrashAction);
    /// <inheritdoc cref="Keys.ListEmptyTrashConfirm"/>
    public static string ListEmptyTrashConfirm => Table.Get(Keys.ListEmptyTrashConfirm);
    /// <inheritdoc cref="Keys.ListCompose"/>
    public static string ListCompose => Table.Get(Keys.ListCompose);
    /// <inheritdoc cref="Keys.ListNoSubject"/>
    public static string ListNoSubject => Table.Get(Keys.ListNoSubject);
    /// <inheritdoc cref="Keys.ListNoSender"/>
    public static string ListNoSender => Table.Get(Keys.ListNoSender);
    /// <inheritdoc cref="Keys.ListDraftBadge"/>
    public static string ListDraftBadge => Table.Get(Keys.ListDraftBadge);
    /// <summary>List scheduled for — параметры: <c>date</c>.</summary>
    public static string ListScheduledFor(object date) => Table.Format(Keys.ListScheduledFor, ("date", date));
    /// <inheritdoc cref="Keys.ListUnschedule"/>
    public static string ListUnschedule => Table.Get(Keys.ListUnschedule);
    /// <inheritdoc cref="Keys.ListLocalDraft"/>
    public static string ListLocalDraft => Table.Get(Keys.ListLocalDraft);
    /// <inheritdoc cref="Keys.ListUnread"/>
    public static string ListUnread => Table.Get(Keys.ListUnread);
    /// <inheritdoc cref="Keys.ListAttachmentsMark"/>
    public static string ListAttachmentsMark => Table.Get(Keys.ListAttachmentsMark);
    /// <inheritdoc cref="Keys.ListUnroutedWeb"/>
    public static string ListUnroutedWeb => Table.Get(Keys.ListUnroutedWeb);
    /// <inheritdoc cref="Keys.ListSharedToMeWeb"/>
    public static string ListSharedToMeWeb => Table.Get(Keys.ListSharedToMeWeb);
    /// <inheritdoc cref="Keys.ListSelectMessage"/>
    public static string ListSelectMessage => Table.Get(Keys.ListSelectMessage);
    /// <inheritdoc cref="Keys.ListResetFilters"/>
    public static string ListResetFilters => Table.Get(Keys.ListResetFilters);
    /// <inheritdoc cref="Keys.ListNotifications"/>
    public static string ListNotifications => Table.Get(Keys.ListNotifications);
    /// <summary>List unread count — параметры: <c>count</c>.</summary>
    public static string ListUnreadCount(object count) => Table.Format(Keys.ListUnreadCount, ("count", count));
    /// <inheritdoc cref="Keys.ListSelected"/>
    public static string ListSelected => Table.Get(Keys.ListSelected);
    /// <summary>List updated at — параметры: <c>time</c>.</summary>
    public static string ListUpdatedAt(object time) => Table.Format(Keys.ListUpdatedAt, ("time", time));
    /// <inheritdoc cref="Keys.MsgReply"/>
    public static string MsgReply => Table.Get(Keys.MsgReply);
    /// <inheritdoc cref="Keys.MsgReplyAll"/>
    public static string MsgReplyAll => Table.Get(Keys.MsgReplyAll);
    /// <inheritdoc cref="Keys.MsgForward"/>
    public static string MsgForward => Table.Get(Keys.MsgForward);
    /// <inheritdoc cref="Keys.MsgTrash"/>
    public static string MsgTrash => Table.Get(Keys.MsgTrash);
    /// <inheritdoc cref="Keys.MsgRestore"/>
    public static string MsgRestore => Table.Get(Keys.MsgRestore);
    /// <inheritdoc cref="Keys.MsgDeleteForever"/>
    public static string MsgDeleteForever => Table.Get(Keys.MsgDeleteForever);
    /// <inheritdoc cref="Keys.MsgDeleteForeverConfirm"/>
    public static string MsgDeleteForeverConfirm => Table.Get(Keys.MsgDeleteForeverConfirm);
    /// <inheritdoc cref="Keys.MsgMarkUnread"/>
    public static string MsgMarkUnread => Table.Get(Keys.MsgMarkUnread);
    /// <inheritdoc cref="Keys.MsgMarkRead"/>
    public static string MsgMarkRead => Table.Get(Keys.MsgMarkRead);
    /// <inheritdoc cref="Keys.MsgFlag"/>
    public static string MsgFlag => Table.Get(Keys.MsgFlag);
    /// <inheritdoc cref="Keys.MsgUnflag"/>
    public static string MsgUnflag => Table.Get(Keys.MsgUnflag);
    /// <inheritdoc cref="Keys.MsgTags"/>
    public static string MsgTags => Table.Get(Keys.MsgTags);
    /// <inheritdoc cref="Keys.MsgSnooze"/>
    public static string MsgSnooze => Table.Get(Keys.MsgSnooze);
    /// <inheritdoc cref="Keys.MsgSnoozeLaterToday"/>
    public static string MsgSnoozeLaterToday => Table.Get(Keys.MsgSnoozeLaterToday);
    /// <inheritdoc cref="Keys.MsgSnoozeTomorrow"/>
    public static string MsgSnoozeTomorrow => Table.Get(Keys.MsgSnoozeTomorrow);
    /// <inheritdoc cref="Keys.MsgSnoozeNextWeek"/>
    public static string MsgSnoozeNextWeek => Table.Get(Keys.MsgSnoozeNextWeek);
    /// <inheritdoc cref="Keys.MsgSnoozePick"/>
    public static string MsgSnoozePick => Table.Get(Keys.MsgSnoozePick);
    /// <inheritdoc cref="Keys.MsgUnsnooze"/>
    public static string MsgUnsnooze => Table.Get(Keys.MsgUnsnooze);
    /// <summary>Msg snoozed until — параметры: <c>date</c>.</summary>
    public static string MsgSnoozedUntil(object date) => Table.Format(Keys.MsgSnoozedUntil, ("date", date));
    /// <inheritdoc cref="Keys.MsgMove"/>
    public static string MsgMove => Table.Get(Keys.MsgMove);
    /// <inheritdoc cref="Keys.MsgMoveToInbox"/>
    public static string MsgMoveToInbox => Table.Get(Keys.MsgMoveToInbox);
    /// <inheritdoc cref="Keys.MsgTranslate"/>
    public static string MsgTranslate => Table.Get(Keys.MsgTranslate);
    /// <summary>Msg translated from — параметры: <c>lang</c>.</summary>
    public static string MsgTranslatedFrom(object lang) => Table.Format(Keys.MsgTranslatedFrom, ("lang", lang));
    /// <inheritdoc cref="Keys.MsgTranslated"/>
    public static string MsgTranslated => Table.Get(Keys.MsgTranslated);
    /// <inheritdoc cref="Keys.MsgTranslatedPart"/>
    public static string MsgTranslatedPart => Table.Get(Keys.MsgTranslatedPart);
    /// <inheritdoc cref="Keys.MsgShowOriginal"/>
    public static string MsgShowOriginal => Table.Get(Keys.MsgShowOriginal);
    /// <inheritdoc cref="Keys.MsgShowImages"/>
    public static string MsgShowImages => Table.Get(Keys.MsgShowImages);
    /// <inheritdoc cref="Keys.MsgImagesBlocked"/>
    public static string MsgImagesBlocked => Table.Get(Keys.MsgImagesBlocked);
    /// <inheritdoc cref="Keys.MsgDetails"/>
    public static string MsgDetails => Table.Get(Keys.MsgDetails);
    /// <inheritdoc cref="Keys.MsgFrom"/>
    public static string MsgFrom => Table.Get(Keys.MsgFrom);
    /// <inheritdoc cref="Keys.MsgTo"/>
    public static string MsgTo => Table.Get(Keys.MsgTo);
    /// <inheritdoc cref="Keys.MsgCc"/>
    public static string MsgCc => Table.Get(Keys.MsgCc);
    /// <inheritdoc cref="Keys.MsgDate"/>
    public static string MsgDate => Table.Get(Keys.MsgDate);
    /// <inheritdoc cref="Keys.MsgReplyToAddress"/>
    public static string MsgReplyToAddress => Table.Get(Keys.MsgReplyToAddress);
    /// <inheritdoc cref="Keys.MsgDeliveredTo"/>
    public static string MsgDeliveredTo => Table.Get(Keys.MsgDeliveredTo);
    /// <inheritdoc cref="Keys.MsgAuthWarning"/>
    public static string MsgAuthWarning => Table.Get(Keys.MsgAuthWarning);
    /// <summary>Msg sent by — параметры: <c>name</c>.</summary>
    public static string MsgSentBy(object name) => Table.Format(Keys.MsgSentBy, ("name", name));
    /// <inheritdoc cref="Keys.MsgSentByOwner"/>
    public static string MsgSentByOwner => Table.Get(Keys.MsgSentByOwner);
    /// <inheritdoc cref="Keys.MsgDeliveryDelivered"/>
    public static string MsgDeliveryDelivered => Table.Get(Keys.MsgDeliveryDelivered);
    /// <inheritdoc cref="Keys.MsgDeliveryBounced"/>
    public static string MsgDeliveryBounced => Table.Get(Keys.MsgDeliveryBounced);
    /// <inheritdoc cref="Keys.MsgDeliveryComplaint"/>
    public static string MsgDeliveryComplaint => Table.Get(Keys.MsgDeliveryComplaint);
    /// <inheritdoc cref="Keys.MsgShowQuoted"/>
    public static string MsgShowQuoted => Table.Get(Keys.MsgShowQuoted);
    /// <inheritdoc cref="Keys.MsgHideQuoted"/>
    public static string MsgHideQuoted => Table.Get(Keys.MsgHideQuoted);
    /// <inheritdoc cref="Keys.MsgNoBody"/>
    public static string MsgNoBody => Table.Get(Keys.MsgNoBody);
    /// <inheritdoc cref="Keys.MsgNoViewer"/>
    public static string MsgNoViewer => Table.Get(Keys.MsgNoViewer);
    /// <inheritdoc cref="Keys.MsgAdaptDark"/>
    public static string MsgAdaptDark => Table.Get(Keys.MsgAdaptDark);
    /// <inheritdoc cref="Keys.MsgLinkConfirmTitle"/>
    public static string MsgLinkConfirmTitle => Table.Get(Keys.MsgLinkConfirmTitle);
    /// <inheritdoc cref="Keys.MsgLinkOpen"/>
    public static string MsgLinkOpen => Table.Get(Keys.MsgLinkOpen);
    /// <inheritdoc cref="Keys.MsgLinkTextDiffers"/>
    public static string MsgLinkTextDiffers => Table.Get(Keys.MsgLinkTextDiffers);
    /// <inheritdoc cref="Keys.MsgPhoneConfirm"/>
    public static string MsgPhoneConfirm => Table.Get(Keys.MsgPhoneConfirm);
    /// <inheritdoc cref="Keys.MsgDeleted"/>
    public static string MsgDeleted => Table.Get(Keys.MsgDeleted);
    /// <inheritdoc cref="Keys.MsgPrevious"/>
    public static string MsgPrevious => Table.Get(Keys.MsgPrevious);
    /// <inheritdoc cref="Keys.MsgNext"/>
    public static string MsgNext => Table.Get(Keys.MsgNext);
    /// <inheritdoc cref="Keys.MsgShowAsText"/>
    public static string MsgShowAsText => Table.Get(Keys.MsgShowAsText);
    /// <inheritdoc cref="Keys.MsgShowFormatted"/>
    public static string MsgShowFormatted => Table.Get(Keys.MsgShowFormatted);
    /// <summary>Msg all attachments — параметры: <c>count</c>.</summary>
    public static string MsgAllAttachments(object count) => Table.Format(Keys.MsgAllAttachments, ("count", count));
    /// <summary>Msg to short — параметры: <c>list</c>.</summary>
    public static string MsgToShort(object list) => Table.Format(Keys.MsgToShort, ("list", list));
    /// <summary>Msg more count — параметры: <c>count</c>.</summary>
    public static string MsgMoreCount(object count) => Table.Format(Keys.MsgMoreCount, ("count", count));
    /// <inheritdoc cref="Keys.MsgCall"/>
    public static string MsgCall => Table.Get(Keys.MsgCall);
    /// <inheritdoc cref="Keys.MsgTranslating"/>
    public static string MsgTranslating => Table.Get(Keys.MsgTranslating);
    /// <inheritdoc cref="Keys.MsgLinkBlocked"/>
    public static string MsgLinkBlocked => Table.Get(Keys.MsgLinkBlocked);
    /// <summary>Заголовок окна нового письма.</summary>
    public static string ComposeNewMessage => Table.Get(Keys.ComposeNewMessage);
    /// <summary>Заголовок окна ответа.</summary>
    public static string ComposeReplyTitle => Table.Get(Keys.ComposeReplyTitle);
    /// <summary>Заголовок окна пересылки.</summary>
    public static string ComposeForwardTitle => Table.Get(Keys.ComposeForwardTitle);
    /// <inheritdoc cref="Keys.ComposeFrom"/>
    public static string ComposeFrom => Table.Get(Keys.ComposeFrom);
    /// <inheritdoc cref="Keys.ComposeTo"/>
    public static string ComposeTo => Table.Get(Keys.ComposeTo);
    /// <inheritdoc cref="Keys.ComposeCc"/>
    public static string ComposeCc => Table.Get(Keys.ComposeCc);
    /// <inheritdoc cref="Keys.ComposeAddCc"/>
    public static string ComposeAddCc => Table.Get(Keys.ComposeAddCc);
    /// <inheritdoc cref="Keys.ComposeSubject"/>
    public static string ComposeSubject => Table.Get(Keys.ComposeSubject);
    /// <inheritdoc cref="Keys.ComposeBodyHint"/>
    public static string ComposeBodyHint => Table.Get(Keys.ComposeBodyHint);
    /// <inheritdoc cref="Keys.ComposeSend"/>
    public static string ComposeSend => Table.Get(Keys.ComposeSend);
    /// <summary>Compose sending.</summary>
    public static string ComposeSending => Table.Get(Keys.ComposeSending);
    /// <inheritdoc cref="Keys.ComposeSaveDraft"/>
    public static string ComposeSaveDraft => Table.Get(Keys.ComposeSaveDraft);
    /// <inheritdoc cref="Keys.ComposeDiscard"/>
    public static string ComposeDiscard => Table.Get(Keys.ComposeDiscard);
    /// <inheritdoc cref="Keys.ComposeDiscardConfirm"/>
    public static string ComposeDiscardConfirm => Table.Get(Keys.ComposeDiscardConfirm);
    /// <inheritdoc cref="Keys.ComposeDraftSaved"/>
    public static string ComposeDraftSaved => Table.Get(Keys.ComposeDraftSaved);
    /// <inheritdoc cref="Keys.ComposeDraftSaving"/>
    public static string ComposeDraftSaving => Table.Get(Keys.ComposeDraftSaving);
    /// <inheritdoc cref="Keys.ComposeAttach"/>
    public static string ComposeAttach => Table.Get(Keys.ComposeAttach);
    /// <summary>Compose attach hint — параметры: <c>count</c>, <c>size</c>.</summary>
    public static string ComposeAttachHint(object count, object size) => Table.Format(Keys.ComposeAttachHint, ("count", count), ("size", size));
    /// <inheritdoc cref="Keys.ComposeTakePhoto"/>
    public static string ComposeTakePhoto => Table.Get(Keys.ComposeTakePhoto);
    /// <summary>Compose remove attachment — параметры: <c>name</c>.</summary>
    public static string ComposeRemoveAttachment(object name) => Table.Format(Keys.ComposeRemoveAttachment, ("name", name));
    /// <inheritdoc cref="Keys.ComposeReplyOnly"/>
    public static string ComposeReplyOnly => Table.Get(Keys.ComposeReplyOnly);
    /// <inheritdoc cref="Keys.ComposeSignature"/>
    public static string ComposeSignature => Table.Get(Keys.ComposeSignature);
    /// <summary>Compose quote header — параметры: <c>date</c>, <c>sender</c>.</summary>
    public static string ComposeQuoteHeader(object date, object sender) => Table.Format(Keys.ComposeQuoteHeader, ("date", date), ("sender", sender));
    /// <inheritdoc cref="Keys.ComposeShowQuote"/>
    public static string ComposeShowQuote => Table.Get(Keys.ComposeShowQuote);
    /// <inheritdoc cref="Keys.ComposeForwardSeparator"/>
    public static string ComposeForwardSeparator => Table.Get(Keys.ComposeForwardSeparator);
    /// <inheritdoc cref="Keys.ComposeNoRecipients"/>
    public static string ComposeNoRecipients => Table.Get(Keys.ComposeNoRecipients);
    /// <summary>Compose invalid recipient — параметры: <c>address</c>.</summary>
    public static string ComposeInvalidRecipient(object address) => Table.Format(Keys.ComposeInvalidRecipient, ("address", address));
    /// <inheritdoc cref="Keys.ComposeUnsentDraftsOnExit"/>
    public static string ComposeUnsentDraftsOnExit => Table.Get(Keys.ComposeUnsentDraftsOnExit);
    /// <inheritdoc cref="Keys.ComposeAttachPhoto"/>
    public static string ComposeAttachPhoto => Table.Get(Keys.ComposeAttachPhoto);
    /// <inheritdoc cref="Keys.ComposeAttachFile"/>
    public static string ComposeAttachFile => Table.Get(Keys.ComposeAttachFile);
    /// <summary>Compose cancel upload.</summary>
    public static string ComposeCancelUpload => Table.Get(Keys.ComposeCancelUpload);
    /// <summary>Compose attach limits — параметры: <c>count</c>, <c>size</c>, <c>used</c>.</summary>
    public static string ComposeAttachLimits(object count, object size, object used) => Table.Format(Keys.ComposeAttachLimits, ("count", count), ("size", size), ("used", used));
    /// <summary>Compose uploads pending.</summary>
    public static string ComposeUploadsPending => Table.Get(Keys.ComposeUploadsPending);
    /// <summary>Compose no from address.</summary>
    public static string ComposeNoFromAddress => Table.Get(Keys.ComposeNoFromAddress);
    /// <summary>Compose from local hint.</summary>
    public static string ComposeFromLocalHint => Table.Get(Keys.ComposeFromLocalHint);
    /// <summary>Compose choose from.</summary>
    public static string ComposeChooseFrom => Table.Get(Keys.ComposeChooseFrom);
    /// <summary>Compose from own mask.</summary>
    public static string ComposeFromOwnMask => Table.Get(Keys.ComposeFromOwnMask);
    /// <summary>Compose from by server.</summary>
    public static string ComposeFromByServer => Table.Get(Keys.ComposeFromByServer);
    /// <summary>Compose collapsed summary — параметры: <c>to</c>, <c>subject</c>.</summary>
    public static string ComposeCollapsedSummary(object to, object subject) => Table.Format(Keys.ComposeCollapsedSummary, ("to", to), ("subject", subject));
    /// <summary>Compose show header.</summary>
    public static string ComposeShowHeader => Table.Get(Keys.ComposeShowHeader);
    /// <summary>Compose hide header.</summary>
    public static string ComposeHideHeader => Table.Get(Keys.ComposeHideHeader);
    /// <summary>Compose hide quote.</summary>
    public static string ComposeHideQuote => Table.Get(Keys.ComposeHideQuote);
    /// <summary>Compose draft local.</summary>
    public static string ComposeDraftLocal => Table.Get(Keys.ComposeDraftLocal);
    /// <summary>Compose draft failed.</summary>
    public static string ComposeDraftFailed => Table.Get(Keys.ComposeDraftFailed);
    /// <inheritdoc cref="Keys.AttTitle"/>
    public static string AttTitle => Table.Get(Keys.AttTitle);
    /// <summary>Attachments title count — параметры: <c>count</c>.</summary>
    public static string AttCount(object count) => Table.Format(Keys.AttCount, ("count", count));
    /// <inheritdoc cref="Keys.AttOpen"/>
    public static string AttOpen => Table.Get(Keys.AttOpen);
    /// <inheritdoc cref="Keys.AttSave"/>
    public static string AttSave => Table.Get(Keys.AttSave);
    /// <inheritdoc cref="Keys.AttShare"/>
    public static string AttShare => Table.Get(Keys.AttShare);
    /// <inheritdoc cref="Keys.AttDownloadAll"/>
    public static string AttDownloadAll => Table.Get(Keys.AttDownloadAll);
    /// <inheritdoc cref="Keys.AttDownloading"/>
    public static string AttDownloading => Table.Get(Keys.AttDownloading);
    /// <inheritdoc cref="Keys.AttNoRight"/>
    public static string AttNoRight => Table.Get(Keys.AttNoRight);
    /// <inheritdoc cref="Keys.AttNoApp"/>
    public static string AttNoApp => Table.Get(Keys.AttNoApp);
    /// <inheritdoc cref="Keys.AttSaved"/>
    public static string AttSaved => Table.Get(Keys.AttSaved);
    /// <inheritdoc cref="Keys.AttSaveFailed"/>
    public static string AttSaveFailed => Table.Get(Keys.AttSaveFailed);
    /// <inheritdoc cref="Keys.NoticeMovedToTrash"/>
    public static string NoticeMovedToTrash => Table.Get(Keys.NoticeMovedToTrash);
    /// <inheritdoc cref="Keys.NoticeRestored"/>
    public static string NoticeRestored => Table.Get(Keys.NoticeRestored);
    /// <inheritdoc cref="Keys.NoticeDeletedForever"/>
    public static string NoticeDeletedForever => Table.Get(Keys.NoticeDeletedForever);
    /// <inheritdoc cref="Keys.NoticeSnoozed"/>
    public static string NoticeSnoozed => Table.Get(Keys.NoticeSnoozed);
    /// <inheritdoc cref="Keys.NoticeMoved"/>
    public static string NoticeMoved => Table.Get(Keys.NoticeMoved);
    /// <inheritdoc cref="Keys.NoticeSent"/>
    public static string NoticeSent => Table.Get(Keys.NoticeSent);
    /// <inheritdoc cref="Keys.NoticeDraftSaved"/>
    public static string NoticeDraftSaved => Table.Get(Keys.NoticeDraftSaved);
    /// <inheritdoc cref="Keys.NoticeSavedOffline"/>
    public static string NoticeSavedOffline => Table.Get(Keys.NoticeSavedOffline);
    /// <inheritdoc cref="Keys.NoticeLocalDraftUploaded"/>
    public static string NoticeLocalDraftUploaded => Table.Get(Keys.NoticeLocalDraftUploaded);
    /// <inheritdoc cref="Keys.NoticeForwardTooLarge"/>
    public static string NoticeForwardTooLarge => Table.Get(Keys.NoticeForwardTooLarge);
    /// <inheritdoc cref="Keys.TagImportant"/>
    public static string TagImportant => Table.Get(Keys.TagImportant);
    /// <inheritdoc cref="Keys.TagClient"/>
    public static string TagClient => Table.Get(Keys.TagClient);
    /// <inheritdoc cref="Keys.TagPartner"/>
    public static string TagPartner => Table.Get(Keys.TagPartner);
    /// <inheritdoc cref="Keys.TagMoney"/>
    public static string TagMoney => Table.Get(Keys.TagMoney);
    /// <inheritdoc cref="Keys.TagContract"/>
    public static string TagContract => Table.Get(Keys.TagContract);
    /// <inheritdoc cref="Keys.TagTodo"/>
    public static string TagTodo => Table.Get(Keys.TagTodo);
    /// <inheritdoc cref="Keys.TagDone"/>
    public static string TagDone => Table.Get(Keys.TagDone);
    /// <inheritdoc cref="Keys.TagQuestion"/>
    public static string TagQuestion => Table.Get(Keys.TagQuestion);
    /// <inheritdoc cref="Keys.TagIdea"/>
    public static string TagIdea => Table.Get(Keys.TagIdea);
    /// <inheritdoc cref="Keys.TagSpam"/>
    public static string TagSpam => Table.Get(Keys.TagSpam);
    /// <inheritdoc cref="Keys.ErrGeneric"/>
    public static string ErrGeneric => Table.Get(Keys.ErrGeneric);
    /// <inheritdoc cref="Keys.ErrServiceDown"/>
    public static string ErrServiceDown => Table.Get(Keys.ErrServiceDown);
    /// <inheritdoc cref="Keys.ErrNetwork"/>
    public static string ErrNetwork => Table.Get(Keys.ErrNetwork);
    /// <inheritdoc cref="Keys.ErrUnauthorized"/>
    public static string ErrUnauthorized => Table.Get(Keys.ErrUnauthorized);
    /// <inheritdoc cref="Keys.ErrEmployeeInactive"/>
    public static string ErrEmployeeInactive => Table.Get(Keys.ErrEmployeeInactive);
    /// <inheritdoc cref="Keys.ErrForbidden"/>
    public static string ErrForbidden => Table.Get(Keys.ErrForbidden);
    /// <inheritdoc cref="Keys.ErrForbiddenRead"/>
    public static string ErrForbiddenRead => Table.Get(Keys.ErrForbiddenRead);
    /// <inheritdoc cref="Keys.ErrForbiddenAttachments"/>
    public static string ErrForbiddenAttachments => Table.Get(Keys.ErrForbiddenAttachments);
    /// <inheritdoc cref="Keys.ErrForbiddenOrganize"/>
    public static string ErrForbiddenOrganize => Table.Get(Keys.ErrForbiddenOrganize);
    /// <inheritdoc cref="Keys.ErrForbiddenTrash"/>
    public static string ErrForbiddenTrash => Table.Get(Keys.ErrForbiddenTrash);
    /// <inheritdoc cref="Keys.ErrForbiddenPurge"/>
    public static string ErrForbiddenPurge => Table.Get(Keys.ErrForbiddenPurge);
    /// <inheritdoc cref="Keys.ErrForbiddenReply"/>
    public static string ErrForbiddenReply => Table.Get(Keys.ErrForbiddenReply);
    /// <inheritdoc cref="Keys.ErrForbiddenCompose"/>
    public static string ErrForbiddenCompose => Table.Get(Keys.ErrForbiddenCompose);
    /// <inheritdoc cref="Keys.ErrForbiddenContacts"/>
    public static string ErrForbiddenContacts => Table.Get(Keys.ErrForbiddenContacts);
    /// <inheritdoc cref="Keys.ErrReplyOutsideThread"/>
    public static string ErrReplyOutsideThread => Table.Get(Keys.ErrReplyOutsideThread);
    /// <inheritdoc cref="Keys.ErrMailboxDisabled"/>
    public static string ErrMailboxDisabled => Table.Get(Keys.ErrMailboxDisabled);
    /// <inheritdoc cref="Keys.ErrMailboxNotFound"/>
    public static string ErrMailboxNotFound => Table.Get(Keys.ErrMailboxNotFound);
    /// <inheritdoc cref="Keys.ErrMessageNotFound"/>
    public static string ErrMessageNotFound => Table.Get(Keys.ErrMessageNotFound);
    /// <inheritdoc cref="Keys.ErrAttachmentNotFound"/>
    public static string ErrAttachmentNotFound => Table.Get(Keys.ErrAttachmentNotFound);
    /// <inheritdoc cref="Keys.ErrAttachmentTypeBlocked"/>
    public static string ErrAttachmentTypeBlocked => Table.Get(Keys.ErrAttachmentTypeBlocked);
    /// <summary>Err attachment too large — параметры: <c>limit</c>.</summary>
    public static string ErrAttachmentTooLarge(object limit) => Table.Format(Keys.ErrAttachmentTooLarge, ("limit", limit));
    /// <summary>Err attachment total too large — параметры: <c>limit</c>.</summary>
    public static string ErrAttachmentTotalTooLarge(object limit) => Table.Format(Keys.ErrAttachmentTotalTooLarge, ("limit", limit));
    /// <summary>Err attachment limit — параметры: <c>limit</c>.</summary>
    public static string ErrAttachmentLimit(object limit) => Table.Format(Keys.ErrAttachmentLimit, ("limit", limit));
    /// <inheritdoc cref="Keys.ErrUploadFailed"/>
    public static string ErrUploadFailed => Table.Get(Keys.ErrUploadFailed);
    /// <inheritdoc cref="Keys.ErrDownloadFailed"/>
    public static string ErrDownloadFailed => Table.Get(Keys.ErrDownloadFailed);
    /// <summary>Err recipient suppressed — параметры: <c>list</c>.</summary>
    public static string ErrRecipientSuppressed(object list) => Table.Format(Keys.ErrRecipientSuppressed, ("list", list));
    /// <inheritdoc cref="Keys.ErrRecipientSuppressedGeneric"/>
    public static string ErrRecipientSuppressedGeneric => Table.Get(Keys.ErrRecipientSuppressedGeneric);
    /// <summary>Err recipient limit — параметры: <c>limit</c>.</summary>
    public static string ErrRecipientLimit(object limit) => Table.Format(Keys.ErrRecipientLimit, ("limit", limit));
    /// <inheritdoc cref="Keys.ErrInvalidRecipient"/>
    public static string ErrInvalidRecipient => Table.Get(Keys.ErrInvalidRecipient);
    /// <inheritdoc cref="Keys.ErrQuotaExceeded"/>
    public static string ErrQuotaExceeded => Table.Get(Keys.ErrQuotaExceeded);
    /// <inheritdoc cref="Keys.ErrRateLimited"/>
    public static string ErrRateLimited => Table.Get(Keys.ErrRateLimited);
    /// <inheritdoc cref="Keys.ErrNotInTrash"/>
    public static string ErrNotInTrash => Table.Get(Keys.ErrNotInTrash);
    /// <inheritdoc cref="Keys.ErrNotIncoming"/>
    public static string ErrNotIncoming => Table.Get(Keys.ErrNotIncoming);
    /// <inheritdoc cref="Keys.ErrInvalidSnooze"/>
    public static string ErrInvalidSnooze => Table.Get(Keys.ErrInvalidSnooze);
    /// <inheritdoc cref="Keys.ErrAiBudgetExhausted"/>
    public static string ErrAiBudgetExhausted => Table.Get(Keys.ErrAiBudgetExhausted);
    /// <inheritdoc cref="Keys.ErrArchiveTooManyFiles"/>
    public static string ErrArchiveTooManyFiles => Table.Get(Keys.ErrArchiveTooManyFiles);
    /// <inheritdoc cref="Keys.ErrArchiveTooLarge"/>
    public static string ErrArchiveTooLarge => Table.Get(Keys.ErrArchiveTooLarge);
    /// <summary>Err with code — параметры: <c>text</c>, <c>code</c>.</summary>
    public static string ErrWithCode(object text, object code) => Table.Format(Keys.ErrWithCode, ("text", text), ("code", code));
    /// <inheritdoc cref="Keys.PushEntry"/>
    public static string PushEntry => Table.Get(Keys.PushEntry);
    /// <inheritdoc cref="Keys.PushChannelName"/>
    public static string PushChannelName => Table.Get(Keys.PushChannelName);
    /// <inheritdoc cref="Keys.PushChannelDescription"/>
    public static string PushChannelDescription => Table.Get(Keys.PushChannelDescription);
    /// <inheritdoc cref="Keys.PushNewEmail"/>
    public static string PushNewEmail => Table.Get(Keys.PushNewEmail);
    /// <summary>Push new email in — параметры: <c>mailbox</c>.</summary>
    public static string PushNewEmailIn(object mailbox) => Table.Format(Keys.PushNewEmailIn, ("mailbox", mailbox));
    /// <summary>Push new emails — параметры: <c>count</c>.</summary>
    public static string PushNewEmails(object count) => Table.Format(Keys.PushNewEmails, ("count", count));
    /// <inheritdoc cref="Keys.PushMarkRead"/>
    public static string PushMarkRead => Table.Get(Keys.PushMarkRead);
    /// <inheritdoc cref="Keys.SettingsTitle"/>
    public static string SettingsTitle => Table.Get(Keys.SettingsTitle);
    /// <inheritdoc cref="Keys.SettingsBack"/>
    public static string SettingsBack => Table.Get(Keys.SettingsBack);
    /// <inheritdoc cref="Keys.SettingsThisDevice"/>
    public static string SettingsThisDevice => Table.Get(Keys.SettingsThisDevice);
    /// <inheritdoc cref="Keys.SettingsThisDeviceHint"/>
    public static string SettingsThisDeviceHint => Table.Get(Keys.SettingsThisDeviceHint);
    /// <inheritdoc cref="Keys.SettingsSystemOff"/>
    public static string SettingsSystemOff => Table.Get(Keys.SettingsSystemOff);
    /// <inheritdoc cref="Keys.SettingsSystemOpen"/>
    public static string SettingsSystemOpen => Table.Get(Keys.SettingsSystemOpen);
    /// <inheritdoc cref="Keys.SettingsMailboxesTitle"/>
    public static string SettingsMailboxesTitle => Table.Get(Keys.SettingsMailboxesTitle);
    /// <inheritdoc cref="Keys.SettingsModeAll"/>
    public static string SettingsModeAll => Table.Get(Keys.SettingsModeAll);
    /// <inheritdoc cref="Keys.SettingsModeInbox"/>
    public static string SettingsModeInbox => Table.Get(Keys.SettingsModeInbox);
    /// <inheritdoc cref="Keys.SettingsModeOff"/>
    public static string SettingsModeOff => Table.Get(Keys.SettingsModeOff);
    /// <inheritdoc cref="Keys.SettingsPreview"/>
    public static string SettingsPreview => Table.Get(Keys.SettingsPreview);
    /// <summary>Settings preview hint — параметры: <c>mailbox</c>.</summary>
    public static string SettingsPreviewHint(object mailbox) => Table.Format(Keys.SettingsPreviewHint, ("mailbox", mailbox));
    /// <inheritdoc cref="Keys.SettingsUnsupported"/>
    public static string SettingsUnsupported => Table.Get(Keys.SettingsUnsupported);
    /// <inheritdoc cref="Keys.SettingsNoMailboxes"/>
    public static string SettingsNoMailboxes => Table.Get(Keys.SettingsNoMailboxes);
    /// <inheritdoc cref="Keys.SettingsLoadError"/>
    public static string SettingsLoadError => Table.Get(Keys.SettingsLoadError);
    /// <inheritdoc cref="Keys.SettingsRetry"/>
    public static string SettingsRetry => Table.Get(Keys.SettingsRetry);
    /// <inheritdoc cref="Keys.SettingsSaveError"/>
    public static string SettingsSaveError => Table.Get(Keys.SettingsSaveError);
    /// <inheritdoc cref="Keys.SettingsOpenWeb"/>
    public static string SettingsOpenWeb => Table.Get(Keys.SettingsOpenWeb);
    /// <inheritdoc cref="Keys.SettingsOpenWebHint"/>
    public static string SettingsOpenWebHint => Table.Get(Keys.SettingsOpenWebHint);
    /// <inheritdoc cref="Keys.WinShortcuts"/>
    public static string WinShortcuts => Table.Get(Keys.WinShortcuts);
    /// <summary>Бар действий с выделением: «Выбрано: N».</summary>
    public static string WinSelected(object count) => Table.Format(Keys.WinSelected, ("count", count));
    /// <inheritdoc cref="Keys.WinClearSelection"/>
    public static string WinClearSelection => Table.Get(Keys.WinClearSelection);
    /// <inheritdoc cref="Keys.WinDropFiles"/>
    public static string WinDropFiles => Table.Get(Keys.WinDropFiles);
    /// <inheritdoc cref="Keys.WinInstallWebView"/>
    public static string WinInstallWebView => Table.Get(Keys.WinInstallWebView);
    /// <inheritdoc cref="Keys.WinSaveAs"/>
    public static string WinSaveAs => Table.Get(Keys.WinSaveAs);
    /// <inheritdoc cref="Keys.WinExpandFolders"/>
    public static string WinExpandFolders => Table.Get(Keys.WinExpandFolders);
    /// <inheritdoc cref="Keys.WinCollapseFolders"/>
    public static string WinCollapseFolders => Table.Get(Keys.WinCollapseFolders);
    /// <inheritdoc cref="Keys.WinSplitter"/>
    public static string WinSplitter => Table.Get(Keys.WinSplitter);
    /// <inheritdoc cref="Keys.WinDenseRows"/>
    public static string WinDenseRows => Table.Get(Keys.WinDenseRows);
    /// <inheritdoc cref="Keys.WinThisDeviceHint"/>
    public static string WinThisDeviceHint => Table.Get(Keys.WinThisDeviceHint);
    /// <inheritdoc cref="Keys.WinSystemOff"/>
    public static string WinSystemOff => Table.Get(Keys.WinSystemOff);

    /// <summary>Имена ключей (для вызова <see cref="GarvoraStringTable.Get"/> по строке).</summary>
    public static class Keys
    {
        /// <summary>Window copy.</summary>
        public const string WinCopy = "WinCopy";
        /// <summary>Window load more.</summary>
        public const string WinLoadMore = "WinLoadMore";
        /// <summary>Window select message.</summary>
        public const string WinSelectMessage = "WinSelectMessage";
        /// <summary>Window uploading.</summary>
        public const string WinUploading = "WinUploading";
        /// <summary>Common mail.</summary>
        public const string CommonMail = "CommonMail";
        /// <summary>Common back.</summary>
        public const string CommonBack = "CommonBack";
        /// <summary>Common close.</summary>
        public const string CommonClose = "CommonClose";
        /// <summary>Common cancel.</summary>
        public const string CommonCancel = "CommonCancel";
        /// <summary>Common retry.</summary>
        public const string CommonRetry = "CommonRetry";
        /// <summary>Common refresh.</summary>
        public const string CommonRefresh = "CommonRefresh";
        /// <summary>Common more.</summary>
        public const string CommonMore = "CommonMore";
        /// <summary>Common undo.</summary>
        public const string CommonUndo = "CommonUndo";
        /// <summary>Common open in browser.</summary>
        public const string CommonOpenInBrowser = "CommonOpenInBrowser";
        /// <summary>Common loading.</summary>
        public const string CommonLoading = "CommonLoading";
        /// <summary>Common me.</summary>
        public const string CommonMe = "CommonMe";
        /// <summary>Common today.</summary>
        public const string CommonToday = "CommonToday";
        /// <summary>Common yesterday.</summary>
        public const string CommonYesterday = "CommonYesterday";
        /// <summary>Inbox.</summary>
        public const string ViewInbox = "ViewInbox";
        /// <summary>Snoozed.</summary>
        public const string ViewSnoozed = "ViewSnoozed";
        /// <summary>Sent.</summary>
        public const string ViewSent = "ViewSent";
        /// <summary>Scheduled.</summary>
        public const string ViewScheduled = "ViewScheduled";
        /// <summary>Drafts.</summary>
        public const string ViewDrafts = "ViewDrafts";
        /// <summary>Trash.</summary>
        public const string ViewTrash = "ViewTrash";
        /// <summary>Folders.</summary>
        public const string ViewFolders = "ViewFolders";
        /// <summary>Labels.</summary>
        public const string ViewLabels = "ViewLabels";
        /// <summary>Mailboxes.</summary>
        public const string ViewMailboxes = "ViewMailboxes";
        /// <summary>Unrouted.</summary>
        public const string ViewUnrouted = "ViewUnrouted";
        /// <summary>Shared to me.</summary>
        public const string ViewSharedToMe = "ViewSharedToMe";
        /// <summary>Показать папки.</summary>
        public const string ViewShowFolders = "ViewShowFolders";
        /// <summary>Скрыть папки.</summary>
        public const string ViewHideFolders = "ViewHideFolders";
        /// <summary>Выбор ящика.</summary>
        public const string ViewChooseMailbox = "ViewChooseMailbox";
        /// <summary>Placeholder в строке поиска.</summary>
        public const string ListSearchHint = "ListSearchHint";
        /// <summary>Кнопка очистки строки поиска.</summary>
        public const string ListSearchClear = "ListSearchClear";
        /// <summary>Переключатель фильтра «только непрочитанные».</summary>
        public const string ListFilterUnread = "ListFilterUnread";
        /// <summary>Переключатель фильтра «только с вложениями».</summary>
        public const string ListFilterAttachments = "ListFilterAttachments";
        /// <summary>Переключатель фильтра «только с флажком».</summary>
        public const string ListFilterFlagged = "ListFilterFlagged";
        /// <summary>List search more.</summary>
        public const string ListSearchMore = "ListSearchMore";
        /// <summary>List searched up to — параметры: <c>date</c>.</summary>
        public const string ListSearchedUpTo = "ListSearchedUpTo";
        /// <summary>
        /// The ListSearchLocal property passes this key to Table.Get with no arguments, so the text
        /// is used as stored and any placeholder in it is left unfilled.
        /// </summary>
        public const string ListSearchLocal = "ListSearchLocal";
        /// <summary>Empty inbox.</summary>
        public const string ListEmptyInbox = "ListEmptyInbox";
        /// <summary>List empty view.</summary>
        public const string ListEmptyView = "ListEmptyView";
        /// <summary>List empty search.</summary>
        public const string ListEmptySearch = "ListEmptySearch";
        /// <summary>List empty trash.</summary>
        public const string ListEmptyTrash = "ListEmptyTrash";
        /// <summary>List no mailboxes.</summary>
        public const string ListNoMailboxes = "ListNoMailboxes";
        /// <summary>List index capped.</summary>
        public const string ListIndexCapped = "ListIndexCapped";
        /// <summary>List offline — параметры: <c>time</c>.</summary>
        public const string ListOffline = "ListOffline";
        /// <summary>List offline no time.</summary>
        public const string ListOfflineNoTime = "ListOfflineNoTime";
        /// <summary>List load error.</summary>
        public const string ListLoadError = "ListLoadError";
        /// <summary>List read all.</summary>
        public const string ListReadAll = "ListReadAll";
        /// <summary>
        /// The ListEmptyTrashAction property reads this key through Table.Get. It is a separate key
        /// from ListEmptyTrash and ListEmptyTrashConfirm, so editing one text leaves the other two
        /// unchanged.
        /// </summary>
        public const string ListEmptyTrashAction = "ListEmptyTrashAction";
        /// <summary>
        /// The ListEmptyTrashConfirm property reads this key through Table.Get with no arguments,
        /// so this text cannot receive a count or a mailbox name unless a Format-based method is
        /// added.
        /// </summary>
        public const string ListEmptyTrashConfirm = "ListEmptyTrashConfirm";
        /// <summary>List compose.</summary>
        public const string ListCompose = "ListCompose";
        /// <summary>List no subject.</summary>
        public const string ListNoSubject = "ListNoSubject";
        /// <summary>List no sender.</summary>
        public const string ListNoSender = "ListNoSender";
        /// <summary>List draft badge.</summary>
        public const string ListDraftBadge = "ListDraftBadge";
        /// <summary>List scheduled for — параметры: <c>date</c>.</summary>
        public const string ListScheduledFor = "ListScheduledFor";
        /// <summary>List unschedule.</summary>
        public const string ListUnschedule = "ListUnschedule";
        /// <summary>List local draft.</summary>
        public const string ListLocalDraft = "ListLocalDraft";
        /// <summary>List unread.</summary>
        public const string ListUnread = "ListUnread";
        /// <summary>List attachments mark.</summary>
        public const string ListAttachmentsMark = "ListAttachmentsMark";
        /// <summary>List unrouted web.</summary>
        public const string ListUnroutedWeb = "ListUnroutedWeb";
        /// <summary>List shared to me web.</summary>
        public const string ListSharedToMeWeb = "ListSharedToMeWeb";
        /// <summary>List select message.</summary>
        public const string ListSelectMessage = "ListSelectMessage";
        /// <summary>List reset filters.</summary>
        public const string ListResetFilters = "ListResetFilters";
        /// <summary>List notifications.</summary>
        public const string ListNotifications = "ListNotifications";
        /// <summary>List unread count — параметры: <c>count</c>.</summary>
        public const string ListUnreadCount = "ListUnreadCount";
        /// <summary>List selected.</summary>
        public const string ListSelected = "ListSelected";
        /// <summary>List updated at — параметры: <c>time</c>.</summary>
        public const string ListUpdatedAt = "ListUpdatedAt";
        /// <summary>Msg reply.</summary>
        public const string MsgReply = "MsgReply";
        /// <summary>Msg reply all.</summary>
        public const string MsgReplyAll = "MsgReplyAll";
        /// <summary>Msg forward.</summary>
        public const string MsgForward = "MsgForward";
        /// <summary>Msg trash.</summary>
        public const string MsgTrash = "MsgTrash";
        /// <summary>Msg restore.</summary>
        public const string MsgRestore = "MsgRestore";
        /// <summary>Msg delete forever.</summary>
        public const string MsgDeleteForever = "MsgDeleteForever";
        /// <summary>
        /// The MsgDeleteForeverConfirm property reads this key through Table.Get. It is independent
        /// of MsgDeleteForever, which the property of that name reads under its own key.
        /// </summary>
        public const string MsgDeleteForeverConfirm = "MsgDeleteForeverConfirm";
        /// <summary>Msg mark unread.</summary>
        public const string MsgMarkUnread = "MsgMarkUnread";
        /// <summary>Msg mark read.</summary>
        public const string MsgMarkRead = "MsgMarkRead";
        /// <summary>Msg flag.</summary>
        public const string MsgFlag = "MsgFlag";
        /// <summary>Msg unflag.</summary>
        public const string MsgUnflag = "MsgUnflag";
        /// <summary>Msg tags.</summary>
        public const string MsgTags = "MsgTags";
        /// <summary>Msg snooze.</summary>
        public const string MsgSnooze = "MsgSnooze";
        /// <summary>
        /// The MsgSnoozeLaterToday property reads this key through Table.Get, so the text carries
        /// no time value; any time shown beside it must be formatted by the caller.
        /// </summary>
        public const string MsgSnoozeLaterToday = "MsgSnoozeLaterToday";
        /// <summary>
        /// The MsgSnoozeTomorrow property reads this key through Table.Get with no placeholder
        /// values, like the other fixed snooze choices next to it.
        /// </summary>
        public const string MsgSnoozeTomorrow = "MsgSnoozeTomorrow";
        /// <summary>
        /// The MsgSnoozeNextWeek property reads this key through Table.Get, and Table.Get passes it
        /// no date argument.
        /// </summary>
        public const string MsgSnoozeNextWeek = "MsgSnoozeNextWeek";
        /// <summary>Msg snooze pick.</summary>
        public const string MsgSnoozePick = "MsgSnoozePick";
        /// <summary>
        /// The MsgUnsnooze property reads this key through Table.Get. In contrast, MsgSnoozedUntil
        /// goes through Table.Format and fills a "date" placeholder.
        /// </summary>
        public const string MsgUnsnooze = "MsgUnsnooze";
        /// <summary>Msg snoozed until — параметры: <c>date</c>.</summary>
        public const string MsgSnoozedUntil = "MsgSnoozedUntil";
        /// <summary>Msg move.</summary>
        public const string MsgMove = "MsgMove";
        /// <summary>Msg move to inbox.</summary>
        public const string MsgMoveToInbox = "MsgMoveToInbox";
        /// <summary>Msg translate.</summary>
        public const string MsgTranslate = "MsgTranslate";
        /// <summary>Msg translated from — параметры: <c>lang</c>.</summary>
        public const string MsgTranslatedFrom = "MsgTranslatedFrom";
        /// <summary>Msg translated.</summary>
        public const string MsgTranslated = "MsgTranslated";
        /// <summary>Msg translated part.</summary>
        public const string MsgTranslatedPart = "MsgTranslatedPart";
        /// <summary>Msg show original.</summary>
        public const string MsgShowOriginal = "MsgShowOriginal";
        /// <summary>Msg show images.</summary>
        public const string MsgShowImages = "MsgShowImages";
        /// <summary>Msg images blocked.</summary>
        public const string MsgImagesBlocked = "MsgImagesBlocked";
        /// <summary>Msg details.</summary>
        public const string MsgDetails = "MsgDetails";
        /// <summary>Msg from.</summary>
        public const string MsgFrom = "MsgFrom";
        /// <summary>Msg to.</summary>
        public const string MsgTo = "MsgTo";
        /// <summary>Msg cc.</summary>
        public const string MsgCc = "MsgCc";
        /// <summary>Msg date.</summary>
        public const string MsgDate = "MsgDate";
        /// <summary>Msg reply to address.</summary>
        public const string MsgReplyToAddress = "MsgReplyToAddress";
        /// <summary>
        /// The MsgDeliveredTo property reads this key through Table.Get. The key is used as a fixed
        /// label, and no address is inserted into it here.
        /// </summary>
        public const string MsgDeliveredTo = "MsgDeliveredTo";
        /// <summary>
        /// The MsgAuthWarning property reads this key through Table.Get with no arguments, so the
        /// warning text is the same for every message.
        /// </summary>
        public const string MsgAuthWarning = "MsgAuthWarning";
        /// <summary>
        /// The MsgSentBy(name) method sends this key to Table.Format as the tuple ("name", name).
        /// For example, MsgSentBy("Support") supplies "Support" for the name placeholder. Renaming
        /// that placeholder in the resource also requires changing the tuple's name.
        /// </summary>
        public const string MsgSentBy = "MsgSentBy";
        /// <summary>
        /// The MsgSentByOwner property reads this key through Table.Get. Unlike MsgSentBy, it takes
        /// no name, so it is a separate fixed text and not MsgSentBy with a preset argument.
        /// </summary>
        public const string MsgSentByOwner = "MsgSentByOwner";
        /// <summary>
        /// The MsgDeliveryDelivered property reads this key through Table.Get. It is one of three
        /// delivery-state keys, and each key is looked up on its own.
        /// </summary>
        public const string MsgDeliveryDelivered = "MsgDeliveryDelivered";
        /// <summary>
        /// The MsgDeliveryBounced property reads this key through Table.Get with no arguments, so
        /// no recipient or reason is inserted.
        /// </summary>
        public const string MsgDeliveryBounced = "MsgDeliveryBounced";
        /// <summary>
        /// The MsgDeliveryComplaint property reads this key through Table.Get, the same way as its
        /// two delivery-state neighbours.
        /// </summary>
        public const string MsgDeliveryComplaint = "MsgDeliveryComplaint";
        /// <summary>
        /// The MsgShowQuoted property reads this key through Table.Get. It is paired with
        /// MsgHideQuoted, and the two texts live under separate keys.
        /// </summary>
        public const string MsgShowQuoted = "MsgShowQuoted";
        /// <summary>
        /// The MsgHideQuoted property reads this key through Table.Get. It is distinct from
        /// ComposeHideQuote, so the message view and the compose window can word this differently.
        /// </summary>
        public const string MsgHideQuoted = "MsgHideQuoted";
        /// <summary>
        /// The MsgNoBody property reads this key through Table.Get with no arguments.
        /// </summary>
        public const string MsgNoBody = "MsgNoBody";
        /// <summary>
        /// The MsgNoViewer property reads this key through Table.Get, so the text cannot name the
        /// file type unless a Format-based method is added.
        /// </summary>
        public const string MsgNoViewer = "MsgNoViewer";
        /// <summary>
        /// The MsgAdaptDark property reads this key through Table.Get. Each read goes back to the
        /// table because the property is expression-bodied.
        /// </summary>
        public const string MsgAdaptDark = "MsgAdaptDark";
        /// <summary>
        /// The MsgLinkConfirmTitle property reads this key through Table.Get. The title is a
        /// separate key from MsgLinkOpen and MsgLinkTextDiffers, which the same dialog area uses.
        /// </summary>
        public const string MsgLinkConfirmTitle = "MsgLinkConfirmTitle";
        /// <summary>
        /// The MsgLinkOpen property reads this key through Table.Get with no arguments, so the link
        /// target is not part of this text.
        /// </summary>
        public const string MsgLinkOpen = "MsgLinkOpen";
        /// <summary>Строка в диалоге подтверждения ссылки: видимый текст и адрес цели расходятся.</summary>
        public const string MsgLinkTextDiffers = "MsgLinkTextDiffers";
        /// <summary>Подтверждение клика по ссылке tel:.</summary>
        public const string MsgPhoneConfirm = "MsgPhoneConfirm";
        /// <summary>
        /// The MsgDeleted property reads this key through Table.Get. It is separate from
        /// NoticeDeletedForever and MsgDeleteForever, which have their own keys.
        /// </summary>
        public const string MsgDeleted = "MsgDeleted";
        /// <summary>
        /// The MsgPrevious property reads this key through Table.Get. It and MsgNext are looked up
        /// independently.
        /// </summary>
        public const string MsgPrevious = "MsgPrevious";
        /// <summary>
        /// The MsgNext property reads this key through Table.Get with no arguments.
        /// </summary>
        public const string MsgNext = "MsgNext";
        /// <summary>
        /// The MsgShowAsText property reads this key through Table.Get. It is paired with
        /// MsgShowFormatted under a separate key.
        /// </summary>
        public const string MsgShowAsText = "MsgShowAsText";
        /// <summary>
        /// The MsgShowFormatted property reads this key through Table.Get, and its text never
        /// receives placeholder values.
        /// </summary>
        public const string MsgShowFormatted = "MsgShowFormatted";
        /// <summary>
        /// The MsgAllAttachments(count) method sends this key to Table.Format as ("count", count).
        /// For example, MsgAllAttachments(3) supplies 3 for the count placeholder. The value is
        /// passed as object, so the table decides how to render it.
        /// </summary>
        public const string MsgAllAttachments = "MsgAllAttachments";
        /// <summary>
        /// The MsgToShort(list) method sends this key to Table.Format as ("list", list). The caller
        /// must join the recipients into one value first, because the method takes a single object.
        /// </summary>
        public const string MsgToShort = "MsgToShort";
        /// <summary>
        /// The MsgMoreCount(count) method sends this key to Table.Format as ("count", count). For
        /// example, MsgMoreCount(2) supplies 2 to the text.
        /// </summary>
        public const string MsgMoreCount = "MsgMoreCount";
        /// <summary>
        /// The MsgCall property reads this key through Table.Get. No phone number is inserted,
        /// unlike a text that would go through Table.Format.
        /// </summary>
        public const string MsgCall = "MsgCall";
        /// <summary>
        /// The MsgTranslating property reads this key through Table.Get. It is independent of
        /// MsgTranslate, MsgTranslated and MsgTranslatedFrom, each of which has its own key.
        /// </summary>
        public const string MsgTranslating = "MsgTranslating";
        /// <summary>
        /// The MsgLinkBlocked property reads this key through Table.Get with no arguments.
        /// </summary>
        public const string MsgLinkBlocked = "MsgLinkBlocked";
        /// <summary>Заголовок окна нового письма.</summary>
        public const string ComposeNewMessage = "ComposeNewMessage";
        /// <summary>Заголовок окна ответа.</summary>
        public const string ComposeReplyTitle = "ComposeReplyTitle";
        /// <summary>Заголовок окна пересылки.</summary>
        public const string ComposeForwardTitle = "ComposeForwardTitle";
        /// <summary>
        /// The ComposeFrom property reads this key through Table.Get. It is separate from MsgFrom,
        /// so the compose field label and the message header label can differ.
        /// </summary>
        public const string ComposeFrom = "ComposeFrom";
        /// <summary>
        /// The ComposeTo property reads this key through Table.Get. It is a different key from
        /// MsgTo and MsgToShort.
        /// </summary>
        public const string ComposeTo = "ComposeTo";
        /// <summary>
        /// The ComposeCc property reads this key through Table.Get. It is independent of
        /// ComposeAddCc and MsgCc.
        /// </summary>
        public const string ComposeCc = "ComposeCc";
        /// <summary>
        /// The ComposeAddCc property reads this key through Table.Get with no arguments.
        /// </summary>
        public const string ComposeAddCc = "ComposeAddCc";
        /// <summary>
        /// The ComposeSubject property reads this key through Table.Get. It is separate from
        /// ListNoSubject, which the list uses under its own key.
        /// </summary>
        public const string ComposeSubject = "ComposeSubject";
        /// <summary>
        /// The ComposeBodyHint property reads this key through Table.Get, so the hint text is the
        /// same for new messages, replies and forwards.
        /// </summary>
        public const string ComposeBodyHint = "ComposeBodyHint";
        /// <summary>Кнопка отправки.</summary>
        public const string ComposeSend = "ComposeSend";
        /// <summary>Compose sending.</summary>
        public const string ComposeSending = "ComposeSending";
        /// <summary>Compose save draft.</summary>
        public const string ComposeSaveDraft = "ComposeSaveDraft";
        /// <summary>Compose discard.</summary>
        public const string ComposeDiscard = "ComposeDiscard";
        /// <summary>
        /// The ComposeDiscardConfirm property reads this key through Table.Get. It is separate from
        /// ComposeDiscard, so the button text and the confirmation text are edited independently.
        /// </summary>
        public const string ComposeDiscardConfirm = "ComposeDiscardConfirm";
        /// <summary>
        /// The ComposeDraftSaved property reads this key through Table.Get. It is a different key
        /// from NoticeDraftSaved, so the two can be worded differently.
        /// </summary>
        public const string ComposeDraftSaved = "ComposeDraftSaved";
        /// <summary>
        /// The ComposeDraftSaving property reads this key through Table.Get with no arguments.
        /// </summary>
        public const string ComposeDraftSaving = "ComposeDraftSaving";
        /// <summary>
        /// The ComposeAttach property reads this key through Table.Get. It is independent of
        /// ComposeAttachPhoto and ComposeAttachFile.
        /// </summary>
        public const string ComposeAttach = "ComposeAttach";
        /// <summary>
        /// The ComposeAttachHint(count, size) method sends this key to Table.Format as ("count",
        /// count) then ("size", size). For example, ComposeAttachHint(10, "25 MB") supplies both
        /// values. Both placeholder names must stay in the resource text for the tuples to have a
        /// target.
        /// </summary>
        public const string ComposeAttachHint = "ComposeAttachHint";
        /// <summary>Фото с камеры.</summary>
        public const string ComposeTakePhoto = "ComposeTakePhoto";
        /// <summary>
        /// The ComposeRemoveAttachment(name) method sends this key to Table.Format as ("name",
        /// name). For example, ComposeRemoveAttachment("a.pdf") supplies the file name to the text.
        /// </summary>
        public const string ComposeRemoveAttachment = "ComposeRemoveAttachment";
        /// <summary>
        /// The ComposeReplyOnly property reads this key through Table.Get with no arguments.
        /// </summary>
        public const string ComposeReplyOnly = "ComposeReplyOnly";
        /// <summary>
        /// The ComposeSignature property reads this key through Table.Get. It returns the stored
        /// text only, and no user signature is inserted here.
        /// </summary>
        public const string ComposeSignature = "ComposeSignature";
        /// <summary>
        /// The ComposeQuoteHeader(date, sender) method sends this key to Table.Format as ("date",
        /// date) and ("sender", sender). The caller decides how the date is turned into text,
        /// because the method passes it on as object.
        /// </summary>
        public const string ComposeQuoteHeader = "ComposeQuoteHeader";
        /// <summary>
        /// The ComposeShowQuote property reads this key through Table.Get. It is paired with
        /// ComposeHideQuote under a separate key.
        /// </summary>
        public const string ComposeShowQuote = "ComposeShowQuote";
        /// <summary>
        /// The ComposeForwardSeparator property reads this key through Table.Get, so the separator
        /// text takes no sender or date values.
        /// </summary>
        public const string ComposeForwardSeparator = "ComposeForwardSeparator";
        /// <summary>
        /// The ComposeNoRecipients property reads this key through Table.Get. It is separate from
        /// ComposeInvalidRecipient, which needs an address.
        /// </summary>
        public const string ComposeNoRecipients = "ComposeNoRecipients";
        /// <summary>
        /// The ComposeInvalidRecipient(address) method sends this key to Table.Format as
        /// ("address", address). For example, ComposeInvalidRecipient("x") fills the address
        /// placeholder with "x". ErrInvalidRecipient is a different, parameterless key.
        /// </summary>
        public const string ComposeInvalidRecipient = "ComposeInvalidRecipient";
        /// <summary>
        /// The ComposeUnsentDraftsOnExit property reads this key through Table.Get with no
        /// arguments, so no draft count is inserted.
        /// </summary>
        public const string ComposeUnsentDraftsOnExit = "ComposeUnsentDraftsOnExit";
        /// <summary>
        /// The ComposeAttachPhoto property reads this key through Table.Get. It is independent of
        /// ComposeTakePhoto.
        /// </summary>
        public const string ComposeAttachPhoto = "ComposeAttachPhoto";
        /// <summary>
        /// The ComposeAttachFile property reads this key through Table.Get with no arguments.
        /// </summary>
        public const string ComposeAttachFile = "ComposeAttachFile";
        /// <summary>
        /// The ComposeCancelUpload property reads this key through Table.Get, so no file name is
        /// inserted.
        /// </summary>
        public const string ComposeCancelUpload = "ComposeCancelUpload";
        /// <summary>
        /// The ComposeAttachLimits(count, size, used) method sends this key to Table.Format with
        /// three tuples: "count", "size" and "used". For example, (10, "25 MB", "4 MB") fills all
        /// three. It is the only Format call in this class with three values.
        /// </summary>
        public const string ComposeAttachLimits = "ComposeAttachLimits";
        /// <summary>
        /// The ComposeUploadsPending property reads this key through Table.Get with no arguments,
        /// so no pending count is shown in this text.
        /// </summary>
        public const string ComposeUploadsPending = "ComposeUploadsPending";
        /// <summary>
        /// The ComposeNoFromAddress property reads this key through Table.Get.
        /// </summary>
        public const string ComposeNoFromAddress = "ComposeNoFromAddress";
        /// <summary>
        /// The ComposeFromLocalHint property reads this key through Table.Get with no arguments.
        /// </summary>
        public const string ComposeFromLocalHint = "ComposeFromLocalHint";
        /// <summary>
        /// The ComposeChooseFrom property reads this key through Table.Get. It is separate from
        /// ViewChooseMailbox.
        /// </summary>
        public const string ComposeChooseFrom = "ComposeChooseFrom";
        /// <summary>
        /// The ComposeFromOwnMask property reads this key through Table.Get. No address is inserted
        /// into it.
        /// </summary>
        public const string ComposeFromOwnMask = "ComposeFromOwnMask";
        /// <summary>
        /// The ComposeFromByServer property reads this key through Table.Get with no arguments.
        /// </summary>
        public const string ComposeFromByServer = "ComposeFromByServer";
        /// <summary>
        /// The ComposeCollapsedSummary(to, subject) method sends this key to Table.Format as ("to",
        /// to) and ("subject", subject). For example, ("Ann", "Report") fills both values in one
        /// summary line.
        /// </summary>
        public const string ComposeCollapsedSummary = "ComposeCollapsedSummary";
        /// <summary>
        /// The ComposeShowHeader property reads this key through Table.Get. It is paired with
        /// ComposeHideHeader under a separate key.
        /// </summary>
        public const string ComposeShowHeader = "ComposeShowHeader";
        /// <summary>
        /// The ComposeHideHeader property reads this key through Table.Get with no arguments.
        /// </summary>
        public const string ComposeHideHeader = "ComposeHideHeader";
        /// <summary>
        /// The ComposeHideQuote property reads this key through Table.Get. It is the counterpart of
        /// ComposeShowQuote, and each text is edited on its own.
        /// </summary>
        public const string ComposeHideQuote = "ComposeHideQuote";
        /// <summary>
        /// The ComposeDraftLocal property reads this key through Table.Get. It is separate from
        /// ListLocalDraft, so the list and the compose window can word this differently.
        /// </summary>
        public const string ComposeDraftLocal = "ComposeDraftLocal";
        /// <summary>
        /// The ComposeDraftFailed property reads this key through Table.Get with no arguments, so
        /// no error detail is inserted.
        /// </summary>
        public const string ComposeDraftFailed = "ComposeDraftFailed";
        /// <summary>
        /// The AttTitle property reads this key through Table.Get. AttCount is a separate key that
        /// takes a count.
        /// </summary>
        public const string AttTitle = "AttTitle";
        /// <summary>
        /// The AttCount(count) method sends this key to Table.Format as ("count", count). For
        /// example, AttCount(4) fills the count placeholder with 4.
        /// </summary>
        public const string AttCount = "AttCount";
        /// <summary>
        /// The AttOpen property reads this key through Table.Get with no arguments.
        /// </summary>
        public const string AttOpen = "AttOpen";
        /// <summary>
        /// The AttSave property reads this key through Table.Get. It is independent of WinSaveAs
        /// and AttSaved.
        /// </summary>
        public const string AttSave = "AttSave";
        /// <summary>
        /// The AttShare property reads this key through Table.Get.
        /// </summary>
        public const string AttShare = "AttShare";
        /// <summary>
        /// The AttDownloadAll property reads this key through Table.Get. It is separate from
        /// MsgAllAttachments, which takes a count.
        /// </summary>
        public const string AttDownloadAll = "AttDownloadAll";
        /// <summary>
        /// The AttDownloading property reads this key through Table.Get with no arguments, so no
        /// progress value is inserted.
        /// </summary>
        public const string AttDownloading = "AttDownloading";
        /// <summary>
        /// The AttNoRight property reads this key through Table.Get. It is separate from
        /// ErrForbiddenAttachments.
        /// </summary>
        public const string AttNoRight = "AttNoRight";
        /// <summary>
        /// The AttNoApp property reads this key through Table.Get with no arguments.
        /// </summary>
        public const string AttNoApp = "AttNoApp";
        /// <summary>
        /// The AttSaved property reads this key through Table.Get, so no file name or path is
        /// inserted.
        /// </summary>
        public const string AttSaved = "AttSaved";
        /// <summary>
        /// The AttSaveFailed property reads this key through Table.Get. It is independent of
        /// ErrDownloadFailed.
        /// </summary>
        public const string AttSaveFailed = "AttSaveFailed";
        /// <summary>
        /// The NoticeMovedToTrash property reads this key through Table.Get, so no message count is
        /// inserted.
        /// </summary>
        public const string NoticeMovedToTrash = "NoticeMovedToTrash";
        /// <summary>
        /// The NoticeRestored property reads this key through Table.Get with no arguments.
        /// </summary>
        public const string NoticeRestored = "NoticeRestored";
        /// <summary>
        /// The NoticeDeletedForever property reads this key through Table.Get.
        /// </summary>
        public const string NoticeDeletedForever = "NoticeDeletedForever";
        /// <summary>
        /// The NoticeSnoozed property reads this key through Table.Get. Unlike MsgSnoozedUntil, it
        /// carries no date.
        /// </summary>
        public const string NoticeSnoozed = "NoticeSnoozed";
        /// <summary>
        /// The NoticeMoved property reads this key through Table.Get, so no folder name is
        /// inserted.
        /// </summary>
        public const string NoticeMoved = "NoticeMoved";
        /// <summary>
        /// The NoticeSent property reads this key through Table.Get with no arguments.
        /// </summary>
        public const string NoticeSent = "NoticeSent";
        /// <summary>
        /// The NoticeDraftSaved property reads this key through Table.Get. It is a separate key
        /// from ComposeDraftSaved.
        /// </summary>
        public const string NoticeDraftSaved = "NoticeDraftSaved";
        /// <summary>
        /// The NoticeSavedOffline property reads this key through Table.Get.
        /// </summary>
        public const string NoticeSavedOffline = "NoticeSavedOffline";
        /// <summary>
        /// The NoticeLocalDraftUploaded property reads this key through Table.Get with no
        /// arguments.
        /// </summary>
        public const string NoticeLocalDraftUploaded = "NoticeLocalDraftUploaded";
        /// <summary>
        /// The NoticeForwardTooLarge property reads this key through Table.Get. Unlike
        /// ErrAttachmentTotalTooLarge, it takes no limit value.
        /// </summary>
        public const string NoticeForwardTooLarge = "NoticeForwardTooLarge";
        /// <summary>
        /// The TagImportant property reads this key through Table.Get. Each Tag key is a separate
        /// entry in AllKeys and Keys, so adding a tag means adding it in both places and in the
        /// resources.
        /// </summary>
        public const string TagImportant = "TagImportant";
        /// <summary>
        /// The TagClient property reads this key through Table.Get.
        /// </summary>
        public const string TagClient = "TagClient";
        /// <summary>
        /// The TagPartner property reads this key through Table.Get.
        /// </summary>
        public const string TagPartner = "TagPartner";
        /// <summary>
        /// The TagMoney property reads this key through Table.Get.
        /// </summary>
        public const string TagMoney = "TagMoney";
        /// <summary>
        /// The TagContract property reads this key through Table.Get.
        /// </summary>
        public const string TagContract = "TagContract";
        /// <summary>
        /// The TagTodo property reads this key through Table.Get. It and TagDone are independent
        /// keys.
        /// </summary>
        public const string TagTodo = "TagTodo";
        /// <summary>
        /// The TagDone property reads this key through Table.Get.
        /// </summary>
        public const string TagDone = "TagDone";
        /// <summary>
        /// The TagQuestion property reads this key through Table.Get.
        /// </summary>
        public const string TagQuestion = "TagQuestion";
        /// <summary>
        /// The TagIdea property reads this key through Table.Get.
        /// </summary>
        public const string TagIdea = "TagIdea";
        /// <summary>
        /// The TagSpam property reads this key through Table.Get. It is the last Tag key in both
        /// lists.
        /// </summary>
        public const string TagSpam = "TagSpam";
        /// <summary>
        /// The ErrGeneric property reads this key through Table.Get. Its result can be passed as
        /// the "text" argument of ErrWithCode.
        /// </summary>
        public const string ErrGeneric = "ErrGeneric";
        /// <summary>
        /// The ErrServiceDown property reads this key through Table.Get with no arguments.
        /// </summary>
        public const string ErrServiceDown = "ErrServiceDown";
        /// <summary>
        /// The ErrNetwork property reads this key through Table.Get. It is separate from
        /// ListOffline and ListOfflineNoTime.
        /// </summary>
        public const string ErrNetwork = "ErrNetwork";
        /// <summary>
        /// The ErrUnauthorized property reads this key through Table.Get.
        /// </summary>
        public const string ErrUnauthorized = "ErrUnauthorized";
        /// <summary>
        /// The ErrEmployeeInactive property reads this key through Table.Get with no arguments.
        /// </summary>
        public const string ErrEmployeeInactive = "ErrEmployeeInactive";
        /// <summary>
        /// The ErrForbidden property reads this key through Table.Get. The ErrForbidden* keys that
        /// follow each have their own text, and none of them is built from this one.
        /// </summary>
        public const string ErrForbidden = "ErrForbidden";
        /// <summary>
        /// The ErrForbiddenRead property reads this key through Table.Get.
        /// </summary>
        public const string ErrForbiddenRead = "ErrForbiddenRead";
        /// <summary>
        /// The ErrForbiddenAttachments property reads this key through Table.Get. It is separate
        /// from AttNoRight.
        /// </summary>
        public const string ErrForbiddenAttachments = "ErrForbiddenAttachments";
        /// <summary>
        /// The ErrForbiddenOrganize property reads this key through Table.Get.
        /// </summary>
        public const string ErrForbiddenOrganize = "ErrForbiddenOrganize";
        /// <summary>
        /// The ErrForbiddenTrash property reads this key through Table.Get.
        /// </summary>
        public const string ErrForbiddenTrash = "ErrForbiddenTrash";
        /// <summary>
        /// The ErrForbiddenPurge property reads this key through Table.Get. It is distinct from
        /// ErrForbiddenTrash.
        /// </summary>
        public const string ErrForbiddenPurge = "ErrForbiddenPurge";
        /// <summary>
        /// The ErrForbiddenReply property reads this key through Table.Get. It is separate from
        /// ErrReplyOutsideThread.
        /// </summary>
        public const string ErrForbiddenReply = "ErrForbiddenReply";
        /// <summary>
        /// The ErrForbiddenCompose property reads this key through Table.Get.
        /// </summary>
        public const string ErrForbiddenCompose = "ErrForbiddenCompose";
        /// <summary>
        /// The ErrForbiddenContacts property reads this key through Table.Get.
        /// </summary>
        public const string ErrForbiddenContacts = "ErrForbiddenContacts";
        /// <summary>
        /// The ErrReplyOutsideThread property reads this key through Table.Get with no arguments.
        /// </summary>
        public const string ErrReplyOutsideThread = "ErrReplyOutsideThread";
        /// <summary>
        /// The ErrMailboxDisabled property reads this key through Table.Get, so no mailbox name is
        /// inserted.
        /// </summary>
        public const string ErrMailboxDisabled = "ErrMailboxDisabled";
        /// <summary>
        /// The ErrMailboxNotFound property reads this key through Table.Get.
        /// </summary>
        public const string ErrMailboxNotFound = "ErrMailboxNotFound";
        /// <summary>
        /// The ErrMessageNotFound property reads this key through Table.Get.
        /// </summary>
        public const string ErrMessageNotFound = "ErrMessageNotFound";
        /// <summary>
        /// The ErrAttachmentNotFound property reads this key through Table.Get.
        /// </summary>
        public const string ErrAttachmentNotFound = "ErrAttachmentNotFound";
        /// <summary>
        /// The ErrAttachmentTypeBlocked property reads this key through Table.Get, so no file type
        /// is inserted.
        /// </summary>
        public const string ErrAttachmentTypeBlocked = "ErrAttachmentTypeBlocked";
        /// <summary>
        /// The ErrAttachmentTooLarge(limit) method sends this key to Table.Format as ("limit",
        /// limit). For example, passing "25 MB" supplies that text, so the caller formats any size
        /// before passing it.
        /// </summary>
        public const string ErrAttachmentTooLarge = "ErrAttachmentTooLarge";
        /// <summary>
        /// The ErrAttachmentTotalTooLarge(limit) method also sends a "limit" tuple through
        /// Table.Format. It is a separate key from ErrAttachmentTooLarge, so the two texts can
        /// differ even with the same value.
        /// </summary>
        public const string ErrAttachmentTotalTooLarge = "ErrAttachmentTotalTooLarge";
        /// <summary>
        /// The ErrAttachmentLimit(limit) method sends this key to Table.Format as ("limit", limit).
        /// For example, ErrAttachmentLimit(10) fills the limit placeholder with 10.
        /// </summary>
        public const string ErrAttachmentLimit = "ErrAttachmentLimit";
        /// <summary>
        /// The ErrUploadFailed property reads this key through Table.Get with no arguments.
        /// </summary>
        public const string ErrUploadFailed = "ErrUploadFailed";
        /// <summary>
        /// The ErrDownloadFailed property reads this key through Table.Get.
        /// </summary>
        public const string ErrDownloadFailed = "ErrDownloadFailed";
        /// <summary>
        /// The ErrRecipientSuppressed(list) method sends this key to Table.Format as ("list",
        /// list). The caller joins the addresses into one value, because the method takes a single
        /// object.
        /// </summary>
        public const string ErrRecipientSuppressed = "ErrRecipientSuppressed";
        /// <summary>
        /// The ErrRecipientSuppressedGeneric property reads this key through Table.Get, as the
        /// variant that has no list to insert.
        /// </summary>
        public const string ErrRecipientSuppressedGeneric = "ErrRecipientSuppressedGeneric";
        /// <summary>
        /// The ErrRecipientLimit(limit) method sends this key to Table.Format as ("limit", limit).
        /// For example, ErrRecipientLimit(50) fills the limit placeholder with 50.
        /// </summary>
        public const string ErrRecipientLimit = "ErrRecipientLimit";
        /// <summary>
        /// The ErrInvalidRecipient property reads this key through Table.Get. Unlike
        /// ComposeInvalidRecipient, it has no address placeholder filled.
        /// </summary>
        public const string ErrInvalidRecipient = "ErrInvalidRecipient";
        /// <summary>
        /// The ErrQuotaExceeded property reads this key through Table.Get.
        /// </summary>
        public const string ErrQuotaExceeded = "ErrQuotaExceeded";
        /// <summary>
        /// The ErrRateLimited property reads this key through Table.Get, so no retry delay is
        /// inserted.
        /// </summary>
        public const string ErrRateLimited = "ErrRateLimited";
        /// <summary>
        /// The ErrNotInTrash property reads this key through Table.Get.
        /// </summary>
        public const string ErrNotInTrash = "ErrNotInTrash";
        /// <summary>
        /// The ErrNotIncoming property reads this key through Table.Get.
        /// </summary>
        public const string ErrNotIncoming = "ErrNotIncoming";
        /// <summary>
        /// The ErrInvalidSnooze property reads this key through Table.Get with no arguments.
        /// </summary>
        public const string ErrInvalidSnooze = "ErrInvalidSnooze";
        /// <summary>
        /// The ErrAiBudgetExhausted property reads this key through Table.Get.
        /// </summary>
        public const string ErrAiBudgetExhausted = "ErrAiBudgetExhausted";
        /// <summary>
        /// The ErrArchiveTooManyFiles property reads this key through Table.Get, so no file count
        /// is inserted.
        /// </summary>
        public const string ErrArchiveTooManyFiles = "ErrArchiveTooManyFiles";
        /// <summary>
        /// The ErrArchiveTooLarge property reads this key through Table.Get with no arguments.
        /// </summary>
        public const string ErrArchiveTooLarge = "ErrArchiveTooLarge";
        /// <summary>
        /// The ErrWithCode(text, code) method sends this key to Table.Format as ("text", text) and
        /// ("code", code). For example, ErrWithCode(MailStrings.ErrGeneric, "E42") wraps an already
        /// looked-up string together with a code, so two table reads go into one result.
        /// </summary>
        public const string ErrWithCode = "ErrWithCode";
        /// <summary>
        /// The PushEntry property reads this key through Table.Get.
        /// </summary>
        public const string PushEntry = "PushEntry";
        /// <summary>
        /// The PushChannelName property reads this key through Table.Get. It is separate from
        /// PushChannelDescription.
        /// </summary>
        public const string PushChannelName = "PushChannelName";
        /// <summary>
        /// The PushChannelDescription property reads this key through Table.Get with no arguments.
        /// </summary>
        public const string PushChannelDescription = "PushChannelDescription";
        /// <summary>
        /// The PushNewEmail property reads this key through Table.Get. Of the three new-email keys,
        /// it is the one with no placeholder.
        /// </summary>
        public const string PushNewEmail = "PushNewEmail";
        /// <summary>
        /// The PushNewEmailIn(mailbox) method sends this key to Table.Format as ("mailbox",
        /// mailbox). For example, passing "Sales" supplies that name to the text.
        /// </summary>
        public const string PushNewEmailIn = "PushNewEmailIn";
        /// <summary>
        /// The PushNewEmails(count) method sends this key to Table.Format as ("count", count). For
        /// example, PushNewEmails(5) fills the count placeholder with 5.
        /// </summary>
        public const string PushNewEmails = "PushNewEmails";
        /// <summary>
        /// The PushMarkRead property reads this key through Table.Get. It is separate from
        /// MsgMarkRead and ListReadAll.
        /// </summary>
        public const string PushMarkRead = "PushMarkRead";
        /// <summary>
        /// The SettingsTitle property reads this key through Table.Get.
        /// </summary>
        public const string SettingsTitle = "SettingsTitle";
        /// <summary>
        /// The SettingsBack property reads this key through Table.Get. It is independent of
        /// CommonBack, so editing one does not change the other.
        /// </summary>
        public const string SettingsBack = "SettingsBack";
        /// <summary>
        /// The SettingsThisDevice property reads this key through Table.Get.
        /// </summary>
        public const string SettingsThisDevice = "SettingsThisDevice";
        /// <summary>
        /// The SettingsThisDeviceHint property reads this key through Table.Get. It is a separate
        /// key from WinThisDeviceHint.
        /// </summary>
        public const string SettingsThisDeviceHint = "SettingsThisDeviceHint";
        /// <summary>
        /// The SettingsSystemOff property reads this key through Table.Get. It is separate from
        /// WinSystemOff, so the two can be worded differently.
        /// </summary>
        public const string SettingsSystemOff = "SettingsSystemOff";
        /// <summary>
        /// The SettingsSystemOpen property reads this key through Table.Get with no arguments.
        /// </summary>
        public const string SettingsSystemOpen = "SettingsSystemOpen";
        /// <summary>
        /// The SettingsMailboxesTitle property reads this key through Table.Get. It is separate
        /// from ViewMailboxes.
        /// </summary>
        public const string SettingsMailboxesTitle = "SettingsMailboxesTitle";
        /// <summary>
        /// The SettingsModeAll property reads this key through Table.Get. It is one of three mode
        /// keys that are looked up independently.
        /// </summary>
        public const string SettingsModeAll = "SettingsModeAll";
        /// <summary>
        /// The SettingsModeInbox property reads this key through Table.Get. It is separate from
        /// ViewInbox.
        /// </summary>
        public const string SettingsModeInbox = "SettingsModeInbox";
        /// <summary>
        /// The SettingsModeOff property reads this key through Table.Get.
        /// </summary>
        public const string SettingsModeOff = "SettingsModeOff";
        /// <summary>
        /// The SettingsPreview property reads this key through Table.Get. It is paired with
        /// SettingsPreviewHint, which takes a mailbox.
        /// </summary>
        public const string SettingsPreview = "SettingsPreview";
        /// <summary>
        /// The SettingsPreviewHint(mailbox) method sends this key to Table.Format as ("mailbox",
        /// mailbox). For example, passing "Sales" supplies that mailbox name to the hint.
        /// </summary>
        public const string SettingsPreviewHint = "SettingsPreviewHint";
        /// <summary>
        /// The SettingsUnsupported property reads this key through Table.Get with no arguments.
        /// </summary>
        public const string SettingsUnsupported = "SettingsUnsupported";
        /// <summary>
        /// The SettingsNoMailboxes property reads this key through Table.Get. It is a separate key
        /// from ListNoMailboxes.
        /// </summary>
        public const string SettingsNoMailboxes = "SettingsNoMailboxes";
        /// <summary>
        /// The SettingsLoadError property reads this key through Table.Get. It is independent of
        /// ListLoadError.
        /// </summary>
        public const string SettingsLoadError = "SettingsLoadError";
        /// <summary>
        /// The SettingsRetry property reads this key through Table.Get. It is separate from
        /// CommonRetry.
        /// </summary>
        public const string SettingsRetry = "SettingsRetry";
        /// <summary>
        /// The SettingsSaveError property reads this key through Table.Get with no arguments.
        /// </summary>
        public const string SettingsSaveError = "SettingsSaveError";
        /// <summary>
        /// The SettingsOpenWeb property reads this key through Table.Get. It is separate from
        /// CommonOpenInBrowser.
        /// </summary>
        public const string SettingsOpenWeb = "SettingsOpenWeb";
        /// <summary>
        /// The SettingsOpenWebHint property reads this key through Table.Get. The Settings block
        /// ends here, and the Win keys that follow start a second Win group, separate from the
        /// first four keys.
        /// </summary>
        public const string SettingsOpenWebHint = "SettingsOpenWebHint";
        /// <summary>Window shortcuts.</summary>
        public const string WinShortcuts = "WinShortcuts";
        /// <summary>Бар действий с выделением: «Выбрано: N».</summary>
        public const string WinSelected = "WinSelected";
        /// <summary>Бар действий с выделением: кнопка «Снять выделение».</summary>
        public const string WinClearSelection = "WinClearSelection";
        /// <summary>
        /// The WinDropFiles property reads this key through Table.Get with no arguments, so no file
        /// count is inserted.
        /// </summary>
        public const string WinDropFiles = "WinDropFiles";
        /// <summary>Предложение установить WebView2.</summary>
        public const string WinInstallWebView = "WinInstallWebView";
        /// <summary>Window save as.</summary>
        public const string WinSaveAs = "WinSaveAs";
        /// <summary>Window expand folders.</summary>
        public const string WinExpandFolders = "WinExpandFolders";
        /// <summary>
        /// The WinCollapseFolders property reads this key through Table.Get. It is paired with
        /// WinExpandFolders and is distinct from ViewHideFolders.
        /// </summary>
        public const string WinCollapseFolders = "WinCollapseFolders";
        /// <summary>Тултип разделителя между списком и просмотром.</summary>
        public const string WinSplitter = "WinSplitter";
        /// <summary>Чекбокс «плотные строки».</summary>
        public const string WinDenseRows = "WinDenseRows";
        /// <summary>Пояснение под режимом «Уведомления → этот компьютер».</summary>
        public const string WinThisDeviceHint = "WinThisDeviceHint";
        /// <summary>Window system off.</summary>
        public const string WinSystemOff = "WinSystemOff";
    }
}
