using System.Collections.Generic;

namespace Garvora.Business.PhotoEnhance;

/// <summary>Contract version of the Photo Enhance API, `docs/photo-enhance/contract/*`.</summary>
public static class PhotoEnhanceContract
{
    /// <summary>The frozen public contract v1.</summary>
    public const int ContractVersion = 1;

    /// <summary>The oldest client contract that is still served.</summary>
    public const int MinClientContract = 1;

    /// <summary>The header carrying the client contract number.</summary>
    public const string ContractHeader = "X-Photo-Enhance-Contract";

    /// <summary>The modal route opening the Photo Enhance window.</summary>
    public const string ModalRouteKey = "photo-enhance";

    /// <summary>The operations of the first stage (up to 24 months).</summary>
    public static readonly string[] Stage1Operations =
    {
        Op.Auto, Op.Light, Op.Detail, Op.Appeal, Op.Tidy,
        Op.BgWhite, Op.BgTransparent, Op.BgBlur, Op.Upscale, Op.Frame, Op.Rotate, Op.LogoPrepare,
    };

    /// <summary>Operations.</summary>
    public static class Op
    {
        /// <summary>
        /// These strings are the wire values of contract v1. They also feed `Element.Op`, so
        /// changing one breaks both clients and test handles.
        /// </summary>
        public const string Auto = "auto";
        public const string Light = "light";
        public const string Detail = "detail";
        public const string Appeal = "appeal";
        public const string Tidy = "tidy";
        public const string BgWhite = "bg_white";
        public const string BgTransparent = "bg_transparent";
        public const string BgBlur = "bg_blur";
        public const string Upscale = "upscale";
        public const string Frame = "frame";
        public const string Rotate = "rotate";
        public const string LogoPrepare = "logo_prepare";
        /// <summary>
        /// From here on the operations are not in `Stage1Operations`. They appear only in `All`.
        /// </summary>
        public const string BgScene = "bg_scene";
        public const string Erase = "erase";
        public const string Extend = "extend";
        public const string Straighten = "straighten";
        public const string MatchStyle = "match_style";

        /// <summary>All operations of the contract (stages 1-2).</summary>
        public static readonly string[] All =
        {
            Auto, Light, Detail, Appeal, Tidy, BgWhite, BgTransparent, BgBlur,
            Upscale, Frame, Rotate, LogoPrepare, BgScene, Erase, Extend, Straighten, MatchStyle,
        };
    }

    /// <summary>Item kinds (after resolving `auto` / `catalog_service`).</summary>
    public static class Kind
    {
        public const string Food = "food";
        public const string Product = "product";
        public const string Interior = "interior";
        public const string ServiceWork = "service_work";
        public const string Portrait = "portrait";
        public const string Cover = "cover";
        public const string Logo = "logo";
        public const string Evidence = "evidence";

        /// <summary>
        /// This list holds only resolved kinds, so `auto` and `catalog_service` never appear in it.
        /// A new kind constant must be added here by hand, or it stays outside `All`.
        /// </summary>
        public static readonly string[] All = { Food, Product, Interior, ServiceWork, Portrait, Cover, Logo, Evidence };
    }

    /// <summary>Subject types of the picker (the server maps every one of them to a photo source itself).</summary>
    public static class Subject
    {
        public const string CatalogItem = "catalog_item";
        public const string Category = "category";
        public const string Collection = "collection";
        public const string StoreStudio = "store_studio";
        public const string LocationCover = "location_cover";
        public const string LocationLogo = "location_logo";
        public const string LocationGallery = "location_gallery";
        public const string StaffPortrait = "staff_portrait";

        /// <summary>
        /// A new subject constant must be added to this list by hand, or it stays outside `All`.
        /// </summary>
        public static readonly string[] All = { CatalogItem, Category, Collection, StoreStudio, LocationCover, LocationLogo, LocationGallery, StaffPortrait };
    }

    /// <summary>Job states.</summary>
    public static class JobState
    {
        public const string Reserved = "reserved";
        public const string Queued = "queued";
        public const string Processing = "processing";
        public const string DispatchUnknown = "dispatch_unknown";
        public const string Checking = "checking";
        public const string Settling = "settling";
        /// <summary>
        /// `Ready` and `Processing` use the same strings as the `WindowState` codes of the same
        /// names. A check that compares strings across the two sets would match them.
        /// </summary>
        public const string Ready = "ready";
        public const string Failed = "failed";
        public const string Canceled = "canceled";

        /// <summary>
        /// A new state constant must be added here by hand, or it stays outside `All`.
        /// </summary>
        public static readonly string[] All = { Reserved, Queued, Processing, DispatchUnknown, Checking, Settling, Ready, Failed, Canceled };
    }

    /// <summary>Job kinds - what the preview tells the window.</summary>
    public static class JobKind
    {
        public const string Paid = "paid";
        public const string FreeRedo = "free_redo";
        public const string Free = "free";

        public static readonly string[] All = { Paid, FreeRedo, Free };
    }

    /// <summary>Result marks.</summary>
    public static class Quality
    {
        public const string Passed = "passed";
        /// <summary>
        /// `needs_review` is also a `WindowState` value, so a raw string does not show which set it
        /// came from.
        /// </summary>
        public const string NeedsReview = "needs_review";
        public const string EdgesReview = "edges_review";
        public const string Rejected = "rejected";

        public static readonly string[] All = { Passed, NeedsReview, EdgesReview, Rejected };
    }

    /// <summary>Decisions reported by the client.</summary>
    public static class Decision
    {
        public const string Applied = "applied";
        public const string Declined = "declined";
        /// <summary>
        /// `redo_paid` and `redo_free` are also `Action` tokens. As a decision they are what the
        /// client reports, and as actions they are what was pressed.
        /// </summary>
        public const string RedoPaid = "redo_paid";
        public const string RedoFree = "redo_free";
        public const string RestoredOriginal = "restored_original";
        public const string RestoredVersion = "restored_version";
        public const string RatedUp = "rated_up";
        public const string RatedDown = "rated_down";
        public const string Deleted = "deleted";

        /// <summary>
        /// A new decision constant must be added here by hand, or it stays outside `All`.
        /// </summary>
        public static readonly string[] All = { Applied, Declined, RedoPaid, RedoFree, RestoredOriginal, RestoredVersion, RatedUp, RatedDown, Deleted };
    }

    /// <summary>Reasons for thumbs down.</summary>
    public static class DownReason
    {
        public const string SubjectChanged = "subject_changed";
        public const string TextDamaged = "text_damaged";
        public const string DontLike = "dont_like";
        public const string Other = "other";

        /// <summary>
        /// These codes become handles through `Element.Reason`, so renaming one renames its handle.
        /// </summary>
        public static readonly string[] All = { SubjectChanged, TextDamaged, DontLike, Other };
    }

    /// <summary>Version marks in the picker.</summary>
    public static class VersionMark
    {
        public const string InCard = "in_card";
        public const string NotApplied = "not_applied";
        /// <summary>
        /// `error` is also a `WindowState` value, so the set has to be known before the string can
        /// be read.
        /// </summary>
        public const string Error = "error";
        public const string Legacy = "legacy";

        public static readonly string[] All = { InCard, NotApplied, Error, Legacy };
    }

    /// <summary>Stable user-facing error codes.</summary>
    public static class ErrorCode
    {
        public const string InsufficientCredits = "insufficient_credits";
        public const string NoSpendPermission = "no_spend_permission";
        public const string StorageModeRestricted = "storage_mode_restricted";
        public const string PeopleConsentRequired = "people_consent_required";
        public const string RouteDisabled = "route_disabled";
        public const string OperationNotAvailable = "operation_not_available";
        public const string OperationsConflict = "operations_conflict";
        public const string ClientFieldForbidden = "client_field_forbidden";
        public const string InvalidRequest = "invalid_request";
        public const string PhotoNotFound = "photo_not_found";
        public const string SourceInvalid = "source_invalid";
        public const string QuoteExpired = "quote_expired";
        public const string SourceChanged = "source_changed";
        public const string IdempotencyConflict = "idempotency_conflict";
        public const string PhotoChangedElsewhere = "photo_changed_elsewhere";
        public const string VersionInCard = "version_in_card";
        public const string FreeRedoExhausted = "free_redo_exhausted";
        public const string PriceUnavailable = "price_unavailable";
        public const string WalletUnavailable = "wallet_unavailable";
        public const string ConcurrencyLimit = "concurrency_limit";
        public const string FeatureDisabled = "feature_disabled";
        /// <summary>
        /// `update_required` is also a `WindowState` code, with the same string.
        /// </summary>
        public const string UpdateRequired = "update_required";
        public const string CancelWindowPassed = "cancel_window_passed";
        public const string ProviderFailed = "provider_failed";
        public const string ProviderTimeout = "provider_timeout";
        public const string SimilarityRejected = "similarity_rejected";
        public const string SubjectNotSeparable = "subject_not_separable";
        public const string DispatchUnknownUnresolved = "dispatch_unknown_unresolved";
        public const string InternalError = "internal_error";
        /// <summary>
        /// `apply_failed` is also a `WindowState` code, with the same string.
        /// </summary>
        public const string ApplyFailed = "apply_failed";

        /// <summary>
        /// These codes are the user-facing stable set, with label keys such as
        /// `errors.insufficient_credits`. A code left out of this list is missing from `All` even
        /// though its constant exists.
        /// </summary>
        public static readonly string[] All =
        {
            InsufficientCredits, NoSpendPermission, StorageModeRestricted, PeopleConsentRequired,
            RouteDisabled, OperationNotAvailable, OperationsConflict, ClientFieldForbidden,
            InvalidRequest, PhotoNotFound, SourceInvalid, QuoteExpired, SourceChanged,
            IdempotencyConflict, PhotoChangedElsewhere, VersionInCard, FreeRedoExhausted,
            PriceUnavailable, WalletUnavailable, ConcurrencyLimit, FeatureDisabled, UpdateRequired,
            CancelWindowPassed, ProviderFailed, ProviderTimeout, SimilarityRejected,
            SubjectNotSeparable, DispatchUnknownUnresolved, InternalError, ApplyFailed,
        };
    }

    /// <summary>Interaction tokens - they go to logs and the cleanup report instead of element ids.</summary>
    public static class Action
    {
        public const string PickPhoto = "pick_photo";
        public const string TakePhoto = "take_photo";
        public const string Run = "run";
        public const string Continue = "continue";
        public const string Apply = "apply";
        public const string CheckDifferences = "check_differences";
        public const string RedoFree = "redo_free";
        public const string RedoPaid = "redo_paid";
        public const string RetryPaid = "retry_paid";
        public const string RetryApply = "retry_apply";
        public const string RetryQuote = "retry_quote";
        public const string Topup = "topup";
        /// <summary>
        /// `frame` has the same string as `Op.Frame` and `cancel` the same as `JobState.Canceled`'s
        /// verb. Only the class tells the token set apart.
        /// </summary>
        public const string Frame = "frame";
        public const string CheckConnection = "check_connection";
        public const string CompareCurrent = "compare_current";
        public const string SaveSeparate = "save_separate";
        public const string KeepOriginal = "keep_original";
        public const string ConfirmConsent = "confirm_consent";
        public const string UpdateApp = "update_app";
        public const string KeepEnhanced = "keep_enhanced";
        public const string Tune = "tune";
        public const string Cancel = "cancel";
        public const string Close = "close";

        /// <summary>
        /// A new token must be added here by hand, or it stays outside `All`.
        /// </summary>
        public static readonly string[] All =
        {
            PickPhoto, TakePhoto, Run, Continue, Apply, CheckDifferences, RedoFree, RedoPaid,
            RetryPaid, RetryApply, RetryQuote, Topup, Frame, CheckConnection, CompareCurrent,
            SaveSeparate, KeepOriginal, ConfirmConsent, UpdateApp, KeepEnhanced, Tune, Cancel, Close,
        };
    }

    /// <summary>The window states of tools, scenarios and assertions.</summary>
    public static class WindowState
    {
        public const string NoPhoto = "no_photo";
        public const string Ready = "ready";
        public const string Starting = "starting";
        public const string Processing = "processing";
        public const string Slow = "slow";
        public const string Result = "result";
        public const string NeedsReview = "needs_review";
        public const string Error = "error";
        public const string ApplyFailed = "apply_failed";
        public const string InsufficientFunds = "insufficient_funds";
        public const string NoPermission = "no_permission";
        public const string Unavailable = "unavailable";
        public const string Offline = "offline";
        public const string Conflict = "conflict";
        public const string UpdateRequired = "update_required";

        /// <summary>
        /// A new window state must be added here by hand, or it stays outside `All`.
        /// </summary>
        public static readonly string[] All =
        {
            NoPhoto, Ready, Starting, Processing, Slow, Result, NeedsReview, Error, ApplyFailed,
            InsufficientFunds, NoPermission, Unavailable, Offline, Conflict, UpdateRequired,
        };
    }

    /// <summary>The `data-testid` handles of the window; parametrised ones are produced by functions.</summary>
    public static class Element
    {
        public const string Window = "photo-enhance-window";
        public const string Photo = "photo-enhance-photo";
        public const string PhotoMissing = "photo-enhance-photo-missing";
        public const string PhotoReload = "photo-enhance-photo-reload";
        public const string Compare = "photo-enhance-compare";
        public const string KindPicker = "photo-enhance-kind-picker";
        public const string More = "photo-enhance-more";
        public const string Wish = "photo-enhance-wish";
        public const string Price = "photo-enhance-price";
        public const string Versions = "photo-enhance-versions";
        public const string History = "photo-enhance-history";
        public const string RateUp = "photo-enhance-rate-up";
        public const string RateDown = "photo-enhance-rate-down";
        public const string Details = "photo-enhance-details";

        // The tile-band component of the editor (F-07) - the buttons pressed on a tile.
        public const string TileEnhance = "photo-tile-enhance";
        /// <summary>
        /// Tile handles use the `photo-tile-` prefix, not `photo-enhance-`, so a lookup by the
        /// window prefix does not match them.
        /// </summary>
        public const string TileEnhanceBadge = "photo-tile-enhance-badge";
        public const string TileKeep = "photo-tile-keep";
        public const string TileTune = "photo-tile-tune";
        public const string TileCancel = "photo-tile-cancel";

        /// <summary>
        /// Each code is appended as given, with no escaping. For example, `Kind("food")` gives
        /// `photo-enhance-kind-food`, so renaming a code constant also renames its test handle.
        /// </summary>
        public static string Kind(string kind) => "photo-enhance-kind-" + kind;
        /// <summary>
        /// `Op("bg_white")` gives `photo-enhance-op-bg_white`, and the underscore stays in the
        /// handle.
        /// </summary>
        public static string Op(string op) => "photo-enhance-op-" + op;
        /// <summary>
        /// Takes the `Action` tokens. `Action("redo_free")` gives `photo-enhance-action-redo_free`.
        /// </summary>
        public static string Action(string action) => "photo-enhance-action-" + action;
        /// <summary>
        /// The handle is as unique as the version id passed in. Two versions with the same id share
        /// one handle.
        /// </summary>
        public static string Version(string versionId) => "photo-enhance-version-" + versionId;
        /// <summary>
        /// Takes the `DownReason` codes. `Reason("dont_like")` gives
        /// `photo-enhance-reason-dont_like`.
        /// </summary>
        public static string Reason(string reason) => "photo-enhance-reason-" + reason;
    }

    /// <summary>Local API routes, `docs/photo-enhance/contract/openapi.md`.</summary>
    public static class Route
    {
        /// <summary>
        /// Each route string holds the HTTP method, a space and the path. A caller has to split
        /// them and substitute `{jobId}` or `{versionId}` itself.
        /// </summary>
        public const string Capabilities = "GET /photo-enhance/capabilities";
        public const string Quote = "POST /photo-enhance/quotes";
        public const string Start = "POST /photo-enhance/jobs";
        public const string Status = "GET /photo-enhance/jobs/{jobId}";
        /// <summary>
        /// This is the same path as `Start` with a different method, so the method is what tells
        /// the two routes apart.
        /// </summary>
        public const string Active = "GET /photo-enhance/jobs";
        public const string Cancel = "POST /photo-enhance/jobs/{jobId}/cancel";
        public const string History = "GET /photo-enhance/history";
        public const string Decision = "POST /photo-enhance/jobs/{jobId}/decisions";
        public const string Apply = "POST /photo-enhance/apply";
        public const string Revert = "POST /photo-enhance/revert";
        public const string DeleteVersion = "DELETE /photo-enhance/versions/{versionId}";
        public const string DeleteHistory = "DELETE /photo-enhance/history";
    }
}

/// <summary>
/// A text in two languages - English is the source of truth, Russian is the mirror.
/// When the consumer has the contract's own table, he passes `Key`.
/// </summary>
/// <param name="En">The English text - the fallback when the contract cannot be gone to.</param>
/// <param name="Ru">The Russian text.</param>
/// <param name="Key">The contract `i18n` key, for example `errors.insufficient_credits`.</param>
public sealed record PhotoEnhanceLabel(string En, string Ru, string Key = "")
{
    /// <summary>The text in the needed language, the falling English decides the rest.</summary>
    public string Pick(string lang)
    {
        // Only the Russian text is returned without the contract table, so a Russian label never
        // comes from `Key`. Every other language tries the table first.
        if (PhotoEnhanceContractLocales.Normalize(lang) == "ru")
            return Ru;
        // A null from the table falls back to `En`, so a language the table lacks still shows
        // English text.
        var text = PhotoEnhanceContractLocales.Text(Key, lang);
        return text ?? En;
    }
}

/// <summary>One parameter of an operation: its discrete values and the default one.</summary>
/// <param name="Values">The allowed values, everything else is `invalid_request`.</param>
/// <param name="Default">The default value.</param>
public sealed record PhotoEnhanceParamSpec(IReadOnlyList<object> Values, object Default);

/// <summary>
/// One operation of the tool window - role, stage, parameters and "where it shows" block.
/// All the operations of the contract live here in one declaration.
/// </summary>
/// <param name="Id">The operation id from the contract.</param>
/// <param name="Stage">The implementation stage: 1 - AI-free, 2 - generative editor functions.</param>
/// <param name="Step">The ritual step: `choose` / `arrange` / `finish` / `save` - tools, ops, result.</param>
/// <param name="Group">The arranging group: `background` / `size` / `quality` / `brand` / `order` / `restore`.</param>
/// <param name="Billing">The paid model: `unit_based` / `time_based` / `flat` / `none` (F-02, F-07, F-15).</param>
/// <param name="Where">Where it shows: `picker` / `tile` / `more` (F-07, F-16).</param>
/// <param name="Generative">The operation needs a new image (the paid formula, F-03).</param>
/// <param name="PrimaryCapable">The operation may be the one primary operation of a run (F-07).</param>
/// <param name="QuickTile">The quick tile of the arranging step, `auto` has none (D-06, F-11).</param>
/// <param name="AppealWarning">The `appeal` (static) carries no guarantee of more customers (D-11, F-10).</param>
/// <param name="Params">Parameters only for the allowed values (F-11).</param>
/// <param name="Label">The name of the picker button, En + Ru.</param>
public sealed record PhotoEnhanceOperationSpec(
    string Id,
    int Stage,
    string Step,
    string Group,
    string Billing,
    string Where,
    bool Generative,
    bool PrimaryCapable,
    bool QuickTile,
    bool AppealWarning,
    IReadOnlyDictionary<string, PhotoEnhanceParamSpec> Params,
    PhotoEnhanceLabel Label);
