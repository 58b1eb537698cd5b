/*
 * Holds the fixed catalogue for photo enhancement as static read-only data: operations and their
 * parameters, photo kinds and the operations each one offers, job and window states, error codes
 * with HTTP statuses, action labels, feedback reasons and HTTP endpoints. Entries refer to each
 * other by string id. Kinds name operations, errors and window states name keys of ActionLabels,
 * and operations carry step and group values that match Steps and GroupMax. Each user-facing text
 * is a PhotoEnhanceLabel holding English text, Russian text and a translation key. Static
 * initializers build everything once and no member here changes it, so no call order is needed;
 * the five lookup methods at the end scan the lists by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvora.Business.PhotoEnhance;

/// <summary>
/// Static readonly fields are initialized in the order they are written, but none of these
/// initializers reads another field, so reordering them is harmless. Ids are compared with ordinal,
/// case-sensitive equality throughout, so "Auto" never matches "auto".
/// </summary>
public static class PhotoEnhanceContractData
{
    /// <summary>
    /// Read as seconds, this is the only cancel window given here; the error "cancel_window_passed"
    /// (409, action "continue") carries the text shown once it is over.
    /// </summary>
    public const int CancelWindowSeconds = 3;
    /// <summary>
    /// Read as seconds, 90 is a minute and a half. The "slow" window state, whose text says
    /// processing is still running, is the one its name pairs with.
    /// </summary>
    public const int SlowAfterSeconds = 90;
    /// <summary>
    /// Read as seconds, 300 is five minutes. The "quote_expired" and "source_changed" errors both
    /// send the user back to the "run" action with a new price.
    /// </summary>
    public const int QuoteTtlSeconds = 300;
    /// <summary>
    /// Page size for history listings. The "history" and "active" endpoints both list a "cursor"
    /// query parameter, which the paging uses rather than page numbers.
    /// </summary>
    public const int HistoryPageSize = 30;
    /// <summary>
    /// The two values match the "filter" query parameter that only the "history" endpoint lists; a
    /// value outside this list has no entry here.
    /// </summary>
    public static readonly IReadOnlyList<string> HistoryFilters = new[] { "all", "applied" };
    /// <summary>
    /// Each operation's third constructor argument is one of these five names, checked entry by
    /// entry below. The list keeps this order, so an index into it puts "geometry" first and
    /// "upscale" last.
    /// </summary>
    public static readonly IReadOnlyList<string> Steps = new[] { "geometry", "prepare", "look", "background", "upscale" };
    /// <summary>
    /// Keys match the fourth constructor argument of operations, which is "look", "background" or
    /// null; both keys map to 1. Operations with a null there (upscale, logo_prepare and the
    /// geometry ones) have no entry. The indexer initializer overwrites a repeated key silently
    /// instead of throwing.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> GroupMax = new Dictionary<string, int>
    {
        ["look"] = 1,
        ["background"] = 1
    };
    /// <summary>
    /// Holds a single pair of operation ids. Of the kinds below, only "logo" lists both
    /// logo_prepare and bg_transparent, so that is the only kind whose list contains both members
    /// of the pair. The error "operations_conflict" (422, no action) carries the text about options
    /// that can't be combined.
    /// </summary>
    public static readonly IReadOnlyList<(string A, string B)> Conflicts = new[] { ("logo_prepare", "bg_transparent") };
    /// <summary>
    /// These 21 names are matched by the default HashSet comparer, which is ordinal and
    /// case-sensitive, so "Price" or "URL" are not in the set. The error "client_field_forbidden"
    /// (422, action "update_app") is the matching error entry. A repeated name in the initializer
    /// would be ignored by Add rather than throw.
    /// </summary>
    public static readonly IReadOnlySet<string> ForbiddenClientFields = new HashSet<string>
    {
        "price", "priceUsd", "usdMicros", "cost", "model", "models", "route", "routeVersion",
        "multiplier", "billingPolicyId", "policyId", "limit", "limits", "quota", "key", "keys",
        "sourceKey", "resultKey", "maskKey", "bucket", "url"
    };
    /// <summary>
    /// Both ids also exist in Operations with "free" as the fifth argument and "draft" as the
    /// sixth. "straighten" has the same two values but is not in this list.
    /// </summary>
    public static readonly IReadOnlyList<string> Tools = new[] { "frame", "rotate" };

    /// <summary>
    /// There are 17 operations. Arguments run: id, 1 or 2 (12 entries have 1, and bg_scene, erase,
    /// extend, straighten and match_style have 2), step, group or null, "model"/"mask"/"free",
    /// "server"/"draft", four booleans, parameter specs and label. Each parameter spec gives its
    /// allowed values and then the default. For example, frame's ratio allows seven values and
    /// defaults to "original", and logo_prepare's "transparent" has an empty allowed list with
    /// default true. Integer values such as upscale's factor 2 or rotate's degrees are boxed as
    /// object, so comparing them with == on object compares references; Equals compares the
    /// numbers.
    /// </summary>
    public static readonly IReadOnlyList<PhotoEnhanceOperationSpec> Operations = new[]
    {
        new PhotoEnhanceOperationSpec("auto", 1, "look", "look", "model", "server", true, true, true, false, new Dictionary<string, PhotoEnhanceParamSpec>(), new PhotoEnhanceLabel("Enhance photo", "Улучшить фото", "operations.operations.auto.label")),
        new PhotoEnhanceOperationSpec("light", 1, "look", "look", "model", "server", true, false, false, false, new Dictionary<string, PhotoEnhanceParamSpec>(), new PhotoEnhanceLabel("Light and colours", "Свет и цвета", "operations.operations.light.label")),
        new PhotoEnhanceOperationSpec("detail", 1, "look", "look", "model", "server", true, false, false, false, new Dictionary<string, PhotoEnhanceParamSpec>(), new PhotoEnhanceLabel("Sharper, less noise", "Чётче, меньше шума", "operations.operations.detail.label")),
        new PhotoEnhanceOperationSpec("appeal", 1, "look", "look", "model", "server", true, false, false, true, new Dictionary<string, PhotoEnhanceParamSpec>(), new PhotoEnhanceLabel("Better presentation", "Лучше подача", "operations.operations.appeal.label")),
        new PhotoEnhanceOperationSpec("tidy", 1, "look", "look", "model", "server", true, false, false, false, new Dictionary<string, PhotoEnhanceParamSpec>(), new PhotoEnhanceLabel("Remove clutter", "Убрать лишнее вокруг", "operations.operations.tidy.label")),
        new PhotoEnhanceOperationSpec("bg_white", 1, "background", "background", "mask", "server", false, false, false, false, new Dictionary<string, PhotoEnhanceParamSpec> { ["mode"] = new(new object[] { "mask", "generative" }, "mask") }, new PhotoEnhanceLabel("White background", "Белый фон", "operations.operations.bg_white.label")),
        new PhotoEnhanceOperationSpec("bg_transparent", 1, "background", "background", "mask", "server", false, false, false, false, new Dictionary<string, PhotoEnhanceParamSpec> { ["mode"] = new(new object[] { "mask", "generative" }, "mask") }, new PhotoEnhanceLabel("Transparent background", "Прозрачный фон", "operations.operations.bg_transparent.label")),
        new PhotoEnhanceOperationSpec("bg_blur", 1, "background", "background", "mask", "server", false, false, false, false, new Dictionary<string, PhotoEnhanceParamSpec> { ["mode"] = new(new object[] { "mask" }, "mask") }, new PhotoEnhanceLabel("Blur background", "Размыть фон", "operations.operations.bg_blur.label")),
        new PhotoEnhanceOperationSpec("upscale", 1, "upscale", null, "model", "server", false, false, false, false, new Dictionary<string, PhotoEnhanceParamSpec> { ["factor"] = new(new object[] { 2 }, 2) }, new PhotoEnhanceLabel("Enlarge ×2", "Увеличить размер ×2", "operations.operations.upscale.label")),
        new PhotoEnhanceOperationSpec("frame", 1, "geometry", null, "free", "draft", false, true, false, false, new Dictionary<string, PhotoEnhanceParamSpec> { ["ratio"] = new(new object[] { "original", "1:1", "4:3", "3:4", "16:9", "9:16", "3:1" }, "original"), ["fit"] = new(new object[] { "crop", "contain" }, "crop") }, new PhotoEnhanceLabel("Format and crop", "Формат и кадр", "operations.operations.frame.label")),
        new PhotoEnhanceOperationSpec("rotate", 1, "geometry", null, "free", "draft", false, false, false, false, new Dictionary<string, PhotoEnhanceParamSpec> { ["degrees"] = new(new object[] { 0, 90, 180, 270 }, 0) }, new PhotoEnhanceLabel("Rotate", "Повернуть", "operations.operations.rotate.label")),
        new PhotoEnhanceOperationSpec("logo_prepare", 1, "prepare", null, "free", "server", false, true, false, false, new Dictionary<string, PhotoEnhanceParamSpec> { ["transparent"] = new(Array.Empty<object>(), true) }, new PhotoEnhanceLabel("Prepare logo", "Подготовить логотип", "operations.operations.logo_prepare.label")),
        new PhotoEnhanceOperationSpec("bg_scene", 2, "background", "background", "model", "server", true, false, false, false, new Dictionary<string, PhotoEnhanceParamSpec>(), new PhotoEnhanceLabel("Other background…", "Другой фон…", "operations.operations.bg_scene.label")),
        new PhotoEnhanceOperationSpec("erase", 2, "look", "look", "model", "server", true, false, false, false, new Dictionary<string, PhotoEnhanceParamSpec>(), new PhotoEnhanceLabel("Remove marked", "Убрать отмеченное", "operations.operations.erase.label")),
        new PhotoEnhanceOperationSpec("extend", 2, "geometry", null, "model", "server", true, false, false, false, new Dictionary<string, PhotoEnhanceParamSpec>(), new PhotoEnhanceLabel("Extend edges", "Достроить края", "operations.operations.extend.label")),
        new PhotoEnhanceOperationSpec("straighten", 2, "geometry", null, "free", "draft", false, false, false, false, new Dictionary<string, PhotoEnhanceParamSpec>(), new PhotoEnhanceLabel("Straighten horizon", "Выровнять горизонт", "operations.operations.straighten.label")),
        new PhotoEnhanceOperationSpec("match_style", 2, "look", "look", "model", "server", true, false, false, false, new Dictionary<string, PhotoEnhanceParamSpec>(), new PhotoEnhanceLabel("Like my other photos", "Как другие мои фото", "operations.operations.match_style.label"))
    };

    /// <summary>
    /// Arguments are: id, default operation id, offered operation ids, two booleans and label. Each
    /// kind's default appears in its own list, and every listed id exists in Operations. None of
    /// the five operations marked 2 appear in any list. The first boolean is true only for
    /// service_work and portrait, and the second is false only for logo and evidence. Six kinds
    /// default to "auto", while logo defaults to logo_prepare and evidence to "frame".
    /// </summary>
    public static readonly IReadOnlyList<PhotoEnhanceKindSpec> Kinds = new[]
    {
        new PhotoEnhanceKindSpec("food", "auto", new[] { "auto", "appeal", "light", "bg_blur", "detail", "tidy", "bg_white", "upscale", "frame", "rotate" }, false, true, new PhotoEnhanceLabel("Food and drinks", "Еда и напитки", "photo-kinds.kinds.food.label")),
        new PhotoEnhanceKindSpec("product", "auto", new[] { "auto", "bg_white", "bg_transparent", "appeal", "light", "detail", "tidy", "upscale", "frame", "rotate" }, false, true, new PhotoEnhanceLabel("Product", "Товар", "photo-kinds.kinds.product.label")),
        new PhotoEnhanceKindSpec("interior", "auto", new[] { "auto", "light", "appeal", "tidy", "detail", "upscale", "frame", "rotate" }, false, true, new PhotoEnhanceLabel("Interior", "Интерьер", "photo-kinds.kinds.interior.label")),
        new PhotoEnhanceKindSpec("service_work", "auto", new[] { "auto", "light", "bg_blur", "upscale", "frame", "rotate" }, true, true, new PhotoEnhanceLabel("Specialist's work", "Работа мастера", "photo-kinds.kinds.service_work.label")),
        new PhotoEnhanceKindSpec("portrait", "auto", new[] { "auto", "light", "bg_blur", "upscale", "frame", "rotate" }, true, true, new PhotoEnhanceLabel("Portrait", "Портрет", "photo-kinds.kinds.portrait.label")),
        new PhotoEnhanceKindSpec("cover", "auto", new[] { "auto", "light", "detail", "upscale", "frame", "rotate" }, false, true, new PhotoEnhanceLabel("Cover", "Обложка", "photo-kinds.kinds.cover.label")),
        new PhotoEnhanceKindSpec("logo", "logo_prepare", new[] { "logo_prepare", "bg_transparent", "frame", "rotate" }, false, false, new PhotoEnhanceLabel("Logo", "Логотип", "photo-kinds.kinds.logo.label")),
        new PhotoEnhanceKindSpec("evidence", "frame", new[] { "frame", "rotate" }, false, false, new PhotoEnhanceLabel("Proof photo", "Доказательное фото", "photo-kinds.kinds.evidence.label"))
    };

    /// <summary>
    /// Nine job states, each mapped to a coarser group: reserved and queued map to "queued";
    /// processing, dispatch_unknown and checking map to "processing"; settling maps to "saving";
    /// ready, failed and canceled map to "done". The boolean is true for exactly those three "done"
    /// states. "dispatch_unknown" shares its name stem with the job error
    /// "dispatch_unknown_unresolved".
    /// </summary>
    public static readonly IReadOnlyList<PhotoEnhanceJobStateSpec> JobStates = new[]
    {
        new PhotoEnhanceJobStateSpec("reserved", "queued", false, new PhotoEnhanceLabel("Saving the task", "Сохраняем задание", "job.states.reserved.label")),
        new PhotoEnhanceJobStateSpec("queued", "queued", false, new PhotoEnhanceLabel("In queue", "В очереди", "job.states.queued.label")),
        new PhotoEnhanceJobStateSpec("processing", "processing", false, new PhotoEnhanceLabel("Processing", "Обрабатываем", "job.states.processing.label")),
        new PhotoEnhanceJobStateSpec("dispatch_unknown", "processing", false, new PhotoEnhanceLabel("Checking completion", "Проверяем завершение", "job.states.dispatch_unknown.label")),
        new PhotoEnhanceJobStateSpec("checking", "processing", false, new PhotoEnhanceLabel("Checking the result", "Проверяем результат", "job.states.checking.label")),
        new PhotoEnhanceJobStateSpec("settling", "saving", false, new PhotoEnhanceLabel("Saving", "Сохраняем", "job.states.settling.label")),
        new PhotoEnhanceJobStateSpec("ready", "done", true, new PhotoEnhanceLabel("Ready", "Готово", "job.states.ready.label")),
        new PhotoEnhanceJobStateSpec("failed", "done", true, new PhotoEnhanceLabel("Failed", "Не удалось", "job.states.failed.label")),
        new PhotoEnhanceJobStateSpec("canceled", "done", true, new PhotoEnhanceLabel("Canceled", "Отменено", "job.states.canceled.label"))
    };

    /// <summary>
    /// There are 30 error entries: code, HTTP status, scope, action key or null, and message label.
    /// Every "job" entry and the "apply_failed" entry use status 0 instead of an HTTP code. The
    /// "request" entries, plus the 409 "photo_changed_elsewhere" in scope "apply", carry real
    /// statuses. Every non-null action key exists in ActionLabels; seven codes, including
    /// invalid_request and concurrency_limit, have none. Placeholders such as {need} and {balance}
    /// appear with the same names in both languages, so one substitution serves both.
    /// </summary>
    public static readonly IReadOnlyList<PhotoEnhanceErrorSpec> Errors = new[]
    {
        new PhotoEnhanceErrorSpec("insufficient_credits", 402, "request", "topup", new PhotoEnhanceLabel("Not enough AI balance. {need} is needed, the balance is {balance}", "Для запуска нужно {need}. На балансе {balance}", "errors.errors.insufficient_credits.message")),
        new PhotoEnhanceErrorSpec("no_spend_permission", 403, "request", "frame", new PhotoEnhanceLabel("The account pays for runs. You don't have the right to spend the AI balance", "Запуск оплачивает аккаунт. У вас нет права расходовать баланс ИИ", "errors.errors.no_spend_permission.message")),
        new PhotoEnhanceErrorSpec("storage_mode_restricted", 403, "request", "frame", new PhotoEnhanceLabel("AI photo processing isn't available with your data storage settings yet. Crop, rotation and background are available", "Для ваших настроек хранения ИИ-обработка фото пока недоступна. Доступны кадр, поворот и фон", "errors.errors.storage_mode_restricted.message")),
        new PhotoEnhanceErrorSpec("people_consent_required", 409, "request", "confirm_consent", new PhotoEnhanceLabel("There are people in the photo. Confirm that you have their consent to process the photo", "На фото есть люди. Подтвердите, что у вас есть их согласие на обработку фото", "errors.errors.people_consent_required.message")),
        new PhotoEnhanceErrorSpec("route_disabled", 503, "request", "frame", new PhotoEnhanceLabel("This processing is temporarily unavailable. Try another option or come back later", "Эта обработка временно недоступна. Выберите другую или вернитесь позже", "errors.errors.route_disabled.message")),
        new PhotoEnhanceErrorSpec("operation_not_available", 422, "request", null, new PhotoEnhanceLabel("This option isn't available for this photo", "Эта обработка недоступна для этого фото", "errors.errors.operation_not_available.message")),
        new PhotoEnhanceErrorSpec("operations_conflict", 422, "request", null, new PhotoEnhanceLabel("These options can't be combined. Choose one", "Эти обработки нельзя совместить. Выберите одну", "errors.errors.operations_conflict.message")),
        new PhotoEnhanceErrorSpec("client_field_forbidden", 422, "request", "update_app", new PhotoEnhanceLabel("The request contains fields the server sets itself. Update the app", "Запрос содержит поля, которые задаёт сервер. Обновите приложение", "errors.errors.client_field_forbidden.message")),
        new PhotoEnhanceErrorSpec("invalid_request", 400, "request", null, new PhotoEnhanceLabel("The request is invalid", "Неверный запрос", "errors.errors.invalid_request.message")),
        new PhotoEnhanceErrorSpec("photo_not_found", 404, "request", null, new PhotoEnhanceLabel("Photo not found. It may have been deleted", "Фото не найдено. Возможно, его удалили", "errors.errors.photo_not_found.message")),
        new PhotoEnhanceErrorSpec("source_invalid", 422, "request", "pick_photo", new PhotoEnhanceLabel("This file can't be processed. Choose a JPEG, PNG or WebP photo", "Этот файл не получится обработать. Выберите фото JPEG, PNG или WebP", "errors.errors.source_invalid.message")),
        new PhotoEnhanceErrorSpec("quote_expired", 409, "request", "run", new PhotoEnhanceLabel("The price has been updated. Check it and run again", "Цена обновилась. Проверьте её и запустите снова", "errors.errors.quote_expired.message")),
        new PhotoEnhanceErrorSpec("source_changed", 409, "request", "run", new PhotoEnhanceLabel("The photo changed after the price was calculated. Check the new price", "Фото изменилось после расчёта цены. Проверьте новую цену", "errors.errors.source_changed.message")),
        new PhotoEnhanceErrorSpec("idempotency_conflict", 409, "request", null, new PhotoEnhanceLabel("This run was already started with other settings", "Этот запуск уже начат с другими настройками", "errors.errors.idempotency_conflict.message")),
        new PhotoEnhanceErrorSpec("photo_changed_elsewhere", 409, "apply", "compare_current", new PhotoEnhanceLabel("This photo has already been changed on another device", "Это фото уже изменено на другом устройстве", "errors.errors.photo_changed_elsewhere.message")),
        new PhotoEnhanceErrorSpec("version_in_card", 409, "request", null, new PhotoEnhanceLabel("This version is in the card now. Apply another one first", "Эта версия сейчас в карточке. Сначала примените другую", "errors.errors.version_in_card.message")),
        new PhotoEnhanceErrorSpec("free_redo_exhausted", 409, "request", "redo_paid", new PhotoEnhanceLabel("Free redos are used up for this month. You can run another variant for a fee or contact support", "Бесплатные повторы в этом месяце закончились. Можно запустить другой вариант платно или написать в поддержку", "errors.errors.free_redo_exhausted.message")),
        new PhotoEnhanceErrorSpec("price_unavailable", 503, "request", "retry_quote", new PhotoEnhanceLabel("Couldn't calculate the price. Try again", "Не удалось рассчитать стоимость. Повторите", "errors.errors.price_unavailable.message")),
        new PhotoEnhanceErrorSpec("wallet_unavailable", 503, "request", "retry_quote", new PhotoEnhanceLabel("The AI balance is temporarily unavailable. Nothing was charged. Try again later", "Баланс ИИ временно недоступен. Деньги не списаны. Попробуйте позже", "errors.errors.wallet_unavailable.message")),
        new PhotoEnhanceErrorSpec("concurrency_limit", 429, "request", null, new PhotoEnhanceLabel("Too many photos are being processed at once. Wait for the current ones to finish", "Сейчас обрабатывается слишком много фото. Дождитесь, пока закончатся текущие", "errors.errors.concurrency_limit.message")),
        new PhotoEnhanceErrorSpec("feature_disabled", 503, "request", "frame", new PhotoEnhanceLabel("AI photo enhancement isn't enabled yet. Crop and rotation are available", "ИИ-улучшение фото пока не включено. Доступны кадр и поворот", "errors.errors.feature_disabled.message")),
        new PhotoEnhanceErrorSpec("update_required", 426, "request", "update_app", new PhotoEnhanceLabel("Update the app to enhance photos", "Обновите приложение, чтобы улучшать фото", "errors.errors.update_required.message")),
        new PhotoEnhanceErrorSpec("cancel_window_passed", 409, "request", "continue", new PhotoEnhanceLabel("Processing has already started and can't be canceled", "Обработка уже началась, отменить её нельзя", "errors.errors.cancel_window_passed.message")),
        new PhotoEnhanceErrorSpec("provider_failed", 0, "job", "retry_paid", new PhotoEnhanceLabel("Couldn't process the photo. Nothing was charged", "Не удалось обработать фото. Деньги не списаны", "errors.errors.provider_failed.message")),
        new PhotoEnhanceErrorSpec("provider_timeout", 0, "job", "retry_paid", new PhotoEnhanceLabel("Processing took too long. Nothing was charged", "Обработка заняла слишком много времени. Деньги не списаны", "errors.errors.provider_timeout.message")),
        new PhotoEnhanceErrorSpec("similarity_rejected", 0, "job", "redo_free", new PhotoEnhanceLabel("The check showed the subject changed, so the result was rejected. Nothing was charged", "Проверка показала, что предмет изменился, и отклонила результат. Деньги не списаны", "errors.errors.similarity_rejected.message")),
        new PhotoEnhanceErrorSpec("subject_not_separable", 0, "job", "redo_paid", new PhotoEnhanceLabel("Couldn't cleanly separate the subject from the background. The original photo is kept. Nothing was charged", "Не удалось аккуратно выделить предмет. Исходное фото сохранено. Деньги не списаны", "errors.errors.subject_not_separable.message")),
        new PhotoEnhanceErrorSpec("dispatch_unknown_unresolved", 0, "job", "retry_paid", new PhotoEnhanceLabel("We couldn't confirm the processing. Nothing was charged", "Не удалось подтвердить обработку. Деньги не списаны", "errors.errors.dispatch_unknown_unresolved.message")),
        new PhotoEnhanceErrorSpec("internal_error", 500, "request", "retry_quote", new PhotoEnhanceLabel("Something went wrong. Nothing was charged", "Что-то пошло не так. Деньги не списаны", "errors.errors.internal_error.message")),
        new PhotoEnhanceErrorSpec("apply_failed", 0, "apply", "retry_apply", new PhotoEnhanceLabel("The photo is ready, but saving it failed", "Фото готово, но сохранить его не удалось", "errors.errors.apply_failed.message"))
    };

    /// <summary>
    /// There are 15 window states, each given as id, action key or null, and text label. Every
    /// non-null action exists in ActionLabels; "starting" and "no_permission" have none. The
    /// "result" text contains {price}, and "insufficient_funds" uses the same {need} and {balance}
    /// placeholders as the insufficient_credits error. Several texts repeat an error message, for
    /// example conflict and photo_changed_elsewhere, and they are stored as separate labels with
    /// different keys.
    /// </summary>
    public static readonly IReadOnlyList<PhotoEnhanceWindowStateSpec> WindowStates = new[]
    {
        new PhotoEnhanceWindowStateSpec("no_photo", "pick_photo", new PhotoEnhanceLabel("Add the photo you want to enhance", "Добавьте фото, которое нужно улучшить", "ui.windowStates.no_photo.text")),
        new PhotoEnhanceWindowStateSpec("ready", "run", new PhotoEnhanceLabel("Recipe and price", "Рецепт и цена", "ui.windowStates.ready.text")),
        new PhotoEnhanceWindowStateSpec("starting", null, new PhotoEnhanceLabel("Saving the task…", "Сохраняем задание…", "ui.windowStates.starting.text")),
        new PhotoEnhanceWindowStateSpec("processing", "continue", new PhotoEnhanceLabel("Enhancing the photo. You can close the window — the result will be saved", "Улучшаем фото. Можно закрыть окно — результат сохранится", "ui.windowStates.processing.text")),
        new PhotoEnhanceWindowStateSpec("slow", "continue", new PhotoEnhanceLabel("Still processing. No need to run it again", "Обработка ещё идёт. Повторно запускать не нужно", "ui.windowStates.slow.text")),
        new PhotoEnhanceWindowStateSpec("result", "apply", new PhotoEnhanceLabel("Charged {price}. Check colours, details and text", "Списано {price}. Проверьте цвет, детали и надписи", "ui.windowStates.result.text")),
        new PhotoEnhanceWindowStateSpec("needs_review", "check_differences", new PhotoEnhanceLabel("Details may have changed. Compare with the original", "Могли измениться детали. Сравните с исходником", "ui.windowStates.needs_review.text")),
        new PhotoEnhanceWindowStateSpec("error", "retry_paid", new PhotoEnhanceLabel("Couldn't process the photo. Nothing was charged", "Не удалось обработать фото. Деньги не списаны", "ui.windowStates.error.text")),
        new PhotoEnhanceWindowStateSpec("apply_failed", "retry_apply", new PhotoEnhanceLabel("The photo is ready, but saving it failed", "Фото готово, но сохранить его не удалось", "ui.windowStates.apply_failed.text")),
        new PhotoEnhanceWindowStateSpec("insufficient_funds", "topup", new PhotoEnhanceLabel("{need} is needed to run. The balance is {balance}", "Для запуска нужно {need}. На балансе {balance}", "ui.windowStates.insufficient_funds.text")),
        new PhotoEnhanceWindowStateSpec("no_permission", null, new PhotoEnhanceLabel("The account pays for runs. You don't have the right to spend the AI balance", "Запуск оплачивает аккаунт. У вас нет права расходовать баланс ИИ", "ui.windowStates.no_permission.text")),
        new PhotoEnhanceWindowStateSpec("unavailable", "frame", new PhotoEnhanceLabel("AI photo processing isn't available for your storage settings yet", "Для ваших настроек хранения ИИ-обработка фото пока недоступна", "ui.windowStates.unavailable.text")),
        new PhotoEnhanceWindowStateSpec("offline", "check_connection", new PhotoEnhanceLabel("The connection dropped. The task is saved — we'll check the result when you're back online", "Связь прервалась. Задание сохранено — проверим результат при подключении", "ui.windowStates.offline.text")),
        new PhotoEnhanceWindowStateSpec("conflict", "compare_current", new PhotoEnhanceLabel("This photo has already been changed on another device", "Это фото уже изменено на другом устройстве", "ui.windowStates.conflict.text")),
        new PhotoEnhanceWindowStateSpec("update_required", "update_app", new PhotoEnhanceLabel("Update the app to enhance photos", "Обновите приложение, чтобы улучшать фото", "ui.windowStates.update_required.text"))
    };

    /// <summary>
    /// Holds 23 action labels keyed by action id; every action named by Errors and WindowStates is
    /// a key here, and take_photo, save_separate, keep_original, keep_enhanced, tune, cancel and
    /// close are extra keys neither list names. The run, redo_paid and retry_paid labels carry a
    /// {price} placeholder. The indexer initializer overwrites a repeated key silently.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, PhotoEnhanceLabel> ActionLabels = new Dictionary<string, PhotoEnhanceLabel>
    {
        ["pick_photo"] = new("Choose photo", "Выбрать фото", "ui.actions.pick_photo.label"),
        ["take_photo"] = new("Take photo", "Снять фото", "ui.actions.take_photo.label"),
        ["run"] = new("Enhance · {price}", "Улучшить · {price}", "ui.actions.run.label"),
        ["continue"] = new("Continue working", "Продолжить работу", "ui.actions.continue.label"),
        ["apply"] = new("Apply photo", "Применить фото", "ui.actions.apply.label"),
        ["check_differences"] = new("Check differences", "Проверить отличия", "ui.actions.check_differences.label"),
        ["redo_free"] = new("Redo more gently · free", "Переделать бережнее · бесплатно", "ui.actions.redo_free.label"),
        ["redo_paid"] = new("Another variant · {price}", "Другой вариант · {price}", "ui.actions.redo_paid.label"),
        ["retry_paid"] = new("Retry · {price}", "Повторить · {price}", "ui.actions.retry_paid.label"),
        ["retry_apply"] = new("Retry saving", "Повторить сохранение", "ui.actions.retry_apply.label"),
        ["retry_quote"] = new("Try again", "Повторить", "ui.actions.retry_quote.label"),
        ["topup"] = new("Top up AI balance", "Пополнить баланс ИИ", "ui.actions.topup.label"),
        ["frame"] = new("Format and crop", "Формат и кадр", "ui.actions.frame.label"),
        ["check_connection"] = new("Check connection", "Проверить связь", "ui.actions.check_connection.label"),
        ["compare_current"] = new("Compare with current", "Сравнить с текущим", "ui.actions.compare_current.label"),
        ["save_separate"] = new("Save as a separate photo", "Сохранить отдельным фото", "ui.actions.save_separate.label"),
        ["keep_original"] = new("Keep the original", "Оставить исходник", "ui.actions.keep_original.label"),
        ["confirm_consent"] = new("I have consent", "Согласие есть", "ui.actions.confirm_consent.label"),
        ["update_app"] = new("Update the app", "Обновить приложение", "ui.actions.update_app.label"),
        ["keep_enhanced"] = new("Keep enhanced", "Оставить улучшенное", "ui.actions.keep_enhanced.label"),
        ["tune"] = new("Adjust…", "Настроить…", "ui.actions.tune.label"),
        ["cancel"] = new("Cancel", "Отменить", "ui.actions.cancel.label"),
        ["close"] = new("Close", "Закрыть", "ui.actions.close.label")
    };

    /// <summary>
    /// Four reasons, each given as id, boolean and label. The boolean is true for subject_changed
    /// and text_damaged and false for dont_like and other. The label keys sit under
    /// "job.decisions", which is also the resource the "decision" endpoint posts to.
    /// </summary>
    public static readonly IReadOnlyList<PhotoEnhanceDownReasonSpec> DownReasons = new[]
    {
        new PhotoEnhanceDownReasonSpec("subject_changed", true, new PhotoEnhanceLabel("The subject changed", "Изменился предмет", "job.decisions.downReasons.subject_changed.label")),
        new PhotoEnhanceDownReasonSpec("text_damaged", true, new PhotoEnhanceLabel("Text got damaged", "Испортилась надпись", "job.decisions.downReasons.text_damaged.label")),
        new PhotoEnhanceDownReasonSpec("dont_like", false, new PhotoEnhanceLabel("I don't like the look", "Не нравится оформление", "job.decisions.downReasons.dont_like.label")),
        new PhotoEnhanceDownReasonSpec("other", false, new PhotoEnhanceLabel("Other", "Другое", "job.decisions.downReasons.other.label"))
    };

    /// <summary>
    /// There are 12 endpoints, each given as name (same as its key), HTTP method, path template,
    /// query parameter names and an optional body field name. Paths with {jobId} or {versionId}
    /// need that segment filled in. Five of the six POST endpoints name a field (requestId,
    /// eventId, applyId or revertId); quote and every GET and DELETE pass null. delete_history
    /// takes the same subject and location parameters as history but no filter or cursor.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, PhotoEnhanceEndpointSpec> Endpoints = new Dictionary<string, PhotoEnhanceEndpointSpec>
    {
        ["capabilities"] = new("capabilities", "GET", "/photo-enhance/capabilities", new[] { "subjectKind", "subjectId", "photoId", "locationId", "photoKind" }, null),
        ["quote"] = new("quote", "POST", "/photo-enhance/quotes", Array.Empty<string>(), null),
        ["start"] = new("start", "POST", "/photo-enhance/jobs", Array.Empty<string>(), "requestId"),
        ["status"] = new("status", "GET", "/photo-enhance/jobs/{jobId}", Array.Empty<string>(), null),
        ["active"] = new("active", "GET", "/photo-enhance/jobs", new[] { "state", "subjectKind", "subjectId", "photoId", "cursor" }, null),
        ["cancel"] = new("cancel", "POST", "/photo-enhance/jobs/{jobId}/cancel", Array.Empty<string>(), "requestId"),
        ["history"] = new("history", "GET", "/photo-enhance/history", new[] { "subjectKind", "subjectId", "photoId", "locationId", "filter", "cursor" }, null),
        ["decision"] = new("decision", "POST", "/photo-enhance/jobs/{jobId}/decisions", Array.Empty<string>(), "eventId"),
        ["apply"] = new("apply", "POST", "/photo-enhance/apply", Array.Empty<string>(), "applyId"),
        ["revert"] = new("revert", "POST", "/photo-enhance/revert", Array.Empty<string>(), "revertId"),
        ["delete_version"] = new("delete_version", "DELETE", "/photo-enhance/versions/{versionId}", Array.Empty<string>(), null),
        ["delete_history"] = new("delete_history", "DELETE", "/photo-enhance/history", new[] { "subjectKind", "subjectId", "photoId", "locationId" }, null)
    };

    /// <summary>
    /// Scans the 17 operations in order and returns the first whose id matches exactly. If none
    /// matches, for example with an unknown id or null, it returns the type's default value (null
    /// for a class). If ids repeated, the earliest entry would win.
    /// </summary>
    public static PhotoEnhanceOperationSpec Operation(string id) => Operations.FirstOrDefault(o => o.Id == id);
    /// <summary>
    /// Scans the eight kinds the same way. A kind found here gives operation ids that Operation can
    /// resolve, including its default operation id.
    /// </summary>
    public static PhotoEnhanceKindSpec Kind(string id) => Kinds.FirstOrDefault(k => k.Id == id);
    /// <summary>
    /// Looks up one of the nine job states by id, with the same first-match and default-on-miss
    /// rule as Operation.
    /// </summary>
    public static PhotoEnhanceJobStateSpec JobState(string id) => JobStates.FirstOrDefault(s => s.Id == id);
    /// <summary>
    /// Matches on Code, not Id, across all 30 errors. An unknown code, such as one spelled in a
    /// different case, returns the default value.
    /// </summary>
    public static PhotoEnhanceErrorSpec Error(string code) => Errors.FirstOrDefault(e => e.Code == code);
    /// <summary>
    /// Looks up one of the 15 window states by id. Note that "ready" and "update_required" are also
    /// ids in JobStates and Errors, so the right lookup must be chosen for the id in hand.
    /// </summary>
    public static PhotoEnhanceWindowStateSpec WindowState(string id) => WindowStates.FirstOrDefault(s => s.Id == id);
}
