/*
 * Supplies Russian and Arabic display strings for the photo-enhancement modal through two private
 * factory methods on a static partial class, each returning a flat map from dotted keys to text.
 * The keys cover error messages, job state and quality labels, user decisions and down-vote
 * reasons, version marks, operation labels and hints, photo kinds, pricing captions, button labels
 * and window-state texts. Each call builds a fresh dictionary, so calls share no state and need no
 * particular order. Curly-brace tokens such as {need}, {balance}, {price}, {usd}, {left} and
 * {total} stay in the text as written and are not filled in here.
 */
using System.Collections.Generic;

namespace Garvora.Business.PhotoEnhance;

/// <summary>
/// Русские и арабские тексты контракта «Улучшить фото» для модального
/// окна редактора фотографий.
/// </summary>
public static partial class PhotoEnhanceContractLocales
{
    /// <summary>
    /// Builds the Russian table with index-initializer syntax, so each entry goes through the
    /// dictionary's setter. If a key were repeated, the later value would silently replace the
    /// earlier one instead of throwing. The dictionary uses the default string comparer, which is
    /// ordinal and case-sensitive, so lookups must match each key exactly, for example
    /// "photo-kinds" with a hyphen but "windowStates" in camel case. Not every kind has every
    /// field: cover, logo and evidence have no autoHint entry, and appeal.labelByKind exists only
    /// for food, product and interior, so lookups for other combinations find nothing in this
    /// table.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Ru() => new Dictionary<string, string>
    {
        ["errors.errors.insufficient_credits.message"] = "Для запуска нужно {need}. На балансе {balance}",
        ["errors.errors.no_spend_permission.message"] = "Запуск оплачивает аккаунт. У вас нет права расходовать баланс ИИ",
        ["errors.errors.storage_mode_restricted.message"] = "Для ваших настроек хранения ИИ-обработка фото пока недоступна. Доступны кадр, поворот и фон",
        ["errors.errors.people_consent_required.message"] = "На фото есть люди. Подтвердите, что у вас есть их согласие на обработку фото",
        ["errors.errors.route_disabled.message"] = "Эта обработка временно недоступна. Выберите другую или вернитесь позже",
        ["errors.errors.operation_not_available.message"] = "Эта обработка недоступна для этого фото",
        ["errors.errors.operations_conflict.message"] = "Эти обработки нельзя совместить. Выберите одну",
        ["errors.errors.client_field_forbidden.message"] = "Запрос содержит поля, которые задаёт сервер. Обновите приложение",
        ["errors.errors.invalid_request.message"] = "Неверный запрос",
        ["errors.errors.photo_not_found.message"] = "Фото не найдено. Возможно, его удалили",
        ["errors.errors.source_invalid.message"] = "Этот файл не получится обработать. Выберите фото JPEG, PNG или WebP",
        ["errors.errors.quote_expired.message"] = "Цена обновилась. Проверьте её и запустите снова",
        ["errors.errors.source_changed.message"] = "Фото изменилось после расчёта цены. Проверьте новую цену",
        ["errors.errors.idempotency_conflict.message"] = "Этот запуск уже начат с другими настройками",
        ["errors.errors.photo_changed_elsewhere.message"] = "Это фото уже изменено на другом устройстве",
        ["errors.errors.version_in_card.message"] = "Эта версия сейчас в карточке. Сначала примените другую",
        ["errors.errors.free_redo_exhausted.message"] = "Бесплатные повторы в этом месяце закончились. Можно запустить другой вариант платно или написать в поддержку",
        ["errors.errors.price_unavailable.message"] = "Не удалось рассчитать стоимость. Повторите",
        ["errors.errors.wallet_unavailable.message"] = "Баланс ИИ временно недоступен. Деньги не списаны. Попробуйте позже",
        ["errors.errors.concurrency_limit.message"] = "Сейчас обрабатывается слишком много фото. Дождитесь, пока закончатся текущие",
        ["errors.errors.feature_disabled.message"] = "ИИ-улучшение фото пока не включено. Доступны кадр и поворот",
        ["errors.errors.update_required.message"] = "Обновите приложение, чтобы улучшать фото",
        ["errors.errors.cancel_window_passed.message"] = "Обработка уже началась, отменить её нельзя",
        ["errors.errors.provider_failed.message"] = "Не удалось обработать фото. Деньги не списаны",
        ["errors.errors.provider_timeout.message"] = "Обработка заняла слишком много времени. Деньги не списаны",
        ["errors.errors.similarity_rejected.message"] = "Проверка показала, что предмет изменился, и отклонила результат. Деньги не списаны",
        ["errors.errors.subject_not_separable.message"] = "Не удалось аккуратно выделить предмет. Исходное фото сохранено. Деньги не списаны",
        ["errors.errors.dispatch_unknown_unresolved.message"] = "Не удалось подтвердить обработку. Деньги не списаны",
        ["errors.errors.internal_error.message"] = "Что-то пошло не так. Деньги не списаны",
        ["errors.errors.apply_failed.message"] = "Фото готово, но сохранить его не удалось",

        ["job.states.reserved.label"] = "Сохраняем задание",
        ["job.states.queued.label"] = "В очереди",
        ["job.states.processing.label"] = "Обрабатываем",
        ["job.states.dispatch_unknown.label"] = "Проверяем завершение",
        ["job.states.checking.label"] = "Проверяем результат",
        ["job.states.settling.label"] = "Сохраняем",
        ["job.states.ready.label"] = "Готово",
        ["job.states.failed.label"] = "Не удалось",
        ["job.states.canceled.label"] = "Отменено",

        ["job.qualityStates.passed.label"] = "Проверка пройдена",
        ["job.qualityStates.needs_review.label"] = "Могли измениться детали. Сравните с исходником",
        ["job.qualityStates.edges_review.label"] = "Предмет сливается с фоном или полупрозрачен — проверьте края",
        ["job.qualityStates.rejected.label"] = "Проверка отклонила результат. Деньги не списаны",

        ["job.decisions.types.applied.label"] = "Применено",
        ["job.decisions.types.declined.label"] = "Оставлен исходник",
        ["job.decisions.types.redo_paid.label"] = "Запрошен другой вариант",
        ["job.decisions.types.redo_free.label"] = "Запрошен бережный повтор",
        ["job.decisions.types.restored_original.label"] = "Возвращён исходник",
        ["job.decisions.types.restored_version.label"] = "Возвращена версия",
        ["job.decisions.types.rated_up.label"] = "Нравится",
        ["job.decisions.types.rated_down.label"] = "Не подходит",
        ["job.decisions.types.deleted.label"] = "Удалено из истории",

        ["job.decisions.downReasons.subject_changed.label"] = "Изменился предмет",
        ["job.decisions.downReasons.text_damaged.label"] = "Испортилась надпись",
        ["job.decisions.downReasons.dont_like.label"] = "Не нравится оформление",
        ["job.decisions.downReasons.other.label"] = "Другое",

        ["job.versionMarks.in_card.label"] = "В карточке",
        ["job.versionMarks.not_applied.label"] = "Не применено",
        ["job.versionMarks.error.label"] = "Ошибка",
        ["job.versionMarks.legacy.label"] = "Старая версия",

        ["operations.groups.look.label"] = "Одна правка вида за запуск",
        ["operations.groups.background.label"] = "Один фон за запуск",

        ["operations.operations.auto.label"] = "Улучшить фото",
        ["operations.operations.auto.hint"] = "Свет, естественные цвета, меньше шума, мелкая чистка. Предмет остаётся прежним.",

        ["operations.operations.light.label"] = "Свет и цвета",
        ["operations.operations.light.hint"] = "Только яркость и баланс белого — самая бережная правка.",

        ["operations.operations.detail.label"] = "Чётче, меньше шума",
        ["operations.operations.detail.hint"] = "Убирает шум и добавляет резкость без светлых ореолов.",

        ["operations.operations.appeal.label"] = "Лучше подача",
        ["operations.operations.appeal.labelByKind.food"] = "Аппетитнее",
        ["operations.operations.appeal.labelByKind.product"] = "Товарный вид",
        ["operations.operations.appeal.labelByKind.interior"] = "Уютнее",
        ["operations.operations.appeal.hint"] = "Свежее, фактурнее, аккуратнее — без новых предметов.",
        ["operations.operations.appeal.warning"] = "Подача может немного измениться. Сравните с исходником перед применением.",

        ["operations.operations.tidy.label"] = "Убрать лишнее вокруг",
        ["operations.operations.tidy.hint"] = "Убирает беспорядок вокруг предмета и продолжает ту же поверхность.",

        ["operations.operations.bg_white.label"] = "Белый фон",
        ["operations.operations.bg_white.hint"] = "Сам предмет, без перерисовки, на белом с мягкой тенью.",

        ["operations.operations.bg_transparent.label"] = "Прозрачный фон",
        ["operations.operations.bg_transparent.hint"] = "PNG с настоящей прозрачностью вокруг предмета.",

        ["operations.operations.bg_blur.label"] = "Размыть фон",
        ["operations.operations.bg_blur.hint"] = "Размывает только то, что за предметом.",

        ["operations.operations.upscale.label"] = "Увеличить размер ×2",
        ["operations.operations.upscale.hint"] = "Для мелких фото из прайса и мессенджера. Всегда последний шаг.",

        ["operations.operations.frame.label"] = "Формат и кадр",
        ["operations.operations.frame.hint"] = "Обрезать или вписать целиком под 1:1, 4:3, 3:4, 16:9, 9:16. Бесплатно.",

        ["operations.operations.rotate.label"] = "Повернуть",
        ["operations.operations.rotate.hint"] = "Поворот хранится в черновике до «Применить фото». Бесплатно.",

        ["operations.operations.logo_prepare.label"] = "Подготовить логотип",
        ["operations.operations.logo_prepare.hint"] = "Поля, размер и прозрачность — знак не перерисовывается. Бесплатно.",

        ["operations.operations.bg_scene.label"] = "Другой фон…",
        ["operations.operations.bg_scene.hint"] = "Предмет на выбранной сцене.",

        ["operations.operations.erase.label"] = "Убрать отмеченное",
        ["operations.operations.erase.hint"] = "Закрасьте кистью то, что нужно убрать.",

        ["operations.operations.extend.label"] = "Достроить края",
        ["operations.operations.extend.hint"] = "Дорисовывает только фон под широкий формат.",

        ["operations.operations.straighten.label"] = "Выровнять горизонт",
        ["operations.operations.straighten.hint"] = "Поворот с обрезкой.",

        ["operations.operations.match_style.label"] = "Как другие мои фото",
        ["operations.operations.match_style.hint"] = "Свет и фон по одобренному фото того же каталога.",

        ["photo-kinds.kinds.food.label"] = "Еда и напитки",
        ["photo-kinds.kinds.food.autoHint"] = "Выровняем свет и уберём шум. Блюдо останется прежним.",
        ["photo-kinds.kinds.food.keep"] = "Состав, число кусков, размер порции, посуда, уровень налива, украшение",

        ["photo-kinds.kinds.product.label"] = "Товар",
        ["photo-kinds.kinds.product.autoHint"] = "Выровняем свет и цвет. Товар останется прежним.",
        ["photo-kinds.kinds.product.keep"] = "Цвет и форма, швы, разъёмы, каждая буква на упаковке, штрихкод, дефекты",

        ["photo-kinds.kinds.interior.label"] = "Интерьер",
        ["photo-kinds.kinds.interior.autoHint"] = "Сделаем светлее. Комната останется прежней.",
        ["photo-kinds.kinds.interior.keep"] = "Размер комнаты, вид из окна, мебель и оснащение",

        ["photo-kinds.kinds.service_work.label"] = "Работа мастера",
        ["photo-kinds.kinds.service_work.autoHint"] = "Выровняем свет. Работа останется прежней.",
        ["photo-kinds.kinds.service_work.keep"] = "Сама работа: форма, оттенок, результат процедуры",

        ["photo-kinds.kinds.portrait.label"] = "Портрет",
        ["photo-kinds.kinds.portrait.autoHint"] = "Выровняем свет. Лицо останется прежним.",
        ["photo-kinds.kinds.portrait.keep"] = "Лицо, возраст, приметы — человек должен быть узнаваем",

        ["photo-kinds.kinds.cover.label"] = "Обложка",
        ["photo-kinds.kinds.cover.keep"] = "Центральный сюжет, вывеска",

        ["photo-kinds.kinds.logo.label"] = "Логотип",
        ["photo-kinds.kinds.logo.keep"] = "Буквы, шрифт, цвета — генеративная перерисовка запрещена",

        ["photo-kinds.kinds.evidence.label"] = "Доказательное фото",
        ["photo-kinds.kinds.evidence.keep"] = "Всё: фото «до / после» и дефектов только кадрируются и поворачиваются",

        ["pricing.fields.shown"] = "Показанная цена",
        ["pricing.fields.reserved"] = "Резерв",
        ["pricing.fields.charged"] = "Списано",
        ["pricing.fields.refunded"] = "Возвращено",
        ["pricing.fields.platformSubsidy"] = "Покрыто платформой",
        ["pricing.labels.beforeRun"] = "≈ {price} ({usd}) · спишется, только если фото готово",
        ["pricing.labels.afterRun"] = "Списано {usd}",
        ["pricing.labels.freeNote"] = "Оплата за обработку. Применение и возврат к исходнику бесплатны.",
        ["pricing.labels.freeBackgroundLeft"] = "Бесплатный фон сегодня: {left} из {total}",
        ["pricing.labels.freeRedo"] = "Переделать бережнее · бесплатно",

        ["ui.actions.pick_photo.label"] = "Выбрать фото",
        ["ui.actions.take_photo.label"] = "Снять фото",
        ["ui.actions.run.label"] = "Улучшить · {price}",
        ["ui.actions.continue.label"] = "Продолжить работу",
        ["ui.actions.apply.label"] = "Применить фото",
        ["ui.actions.check_differences.label"] = "Проверить отличия",
        ["ui.actions.redo_free.label"] = "Переделать бережнее · бесплатно",
        ["ui.actions.redo_paid.label"] = "Другой вариант · {price}",
        ["ui.actions.retry_paid.label"] = "Повторить · {price}",
        ["ui.actions.retry_apply.label"] = "Повторить сохранение",
        ["ui.actions.retry_quote.label"] = "Повторить",
        ["ui.actions.topup.label"] = "Пополнить баланс ИИ",
        ["ui.actions.frame.label"] = "Формат и кадр",
        ["ui.actions.check_connection.label"] = "Проверить связь",
        ["ui.actions.compare_current.label"] = "Сравнить с текущим",
        ["ui.actions.save_separate.label"] = "Сохранить отдельным фото",
        ["ui.actions.keep_original.label"] = "Оставить исходник",
        ["ui.actions.confirm_consent.label"] = "Согласие есть",
        ["ui.actions.update_app.label"] = "Обновить приложение",
        ["ui.actions.keep_enhanced.label"] = "Оставить улучшенное",
        ["ui.actions.tune.label"] = "Настроить…",
        ["ui.actions.cancel.label"] = "Отменить",
        ["ui.actions.close.label"] = "Закрыть",

        ["ui.windowStates.no_photo.text"] = "Добавьте фото, которое нужно улучшить",
        ["ui.windowStates.ready.text"] = "Рецепт и цена",
        ["ui.windowStates.starting.text"] = "Сохраняем задание…",
        ["ui.windowStates.processing.text"] = "Улучшаем фото. Можно закрыть окно — результат сохранится",
        ["ui.windowStates.slow.text"] = "Обработка ещё идёт. Повторно запускать не нужно",
        ["ui.windowStates.result.text"] = "Списано {price}. Проверьте цвет, детали и надписи",
        ["ui.windowStates.needs_review.text"] = "Могли измениться детали. Сравните с исходником",
        ["ui.windowStates.error.text"] = "Не удалось обработать фото. Деньги не списаны",
        ["ui.windowStates.apply_failed.text"] = "Фото готово, но сохранить его не удалось",
        ["ui.windowStates.insufficient_funds.text"] = "Для запуска нужно {need}. На балансе {balance}",
        ["ui.windowStates.no_permission.text"] = "Запуск оплачивает аккаунт. У вас нет права расходовать баланс ИИ",
        ["ui.windowStates.unavailable.text"] = "Для ваших настроек хранения ИИ-обработка фото пока недоступна",
        ["ui.windowStates.offline.text"] = "Связь прервалась. Задание сохранено — проверим результат при подключении",
        ["ui.windowStates.conflict.text"] = "Это фото уже изменено на другом устройстве",
        ["ui.windowStates.update_required.text"] = "Обновите приложение, чтобы улучшать фото",
    };

    /// <summary>
    /// Builds the Arabic table in the same index-initializer form, so the same rules apply: a
    /// repeated key would be overwritten, and keys must match exactly. The values are right-to-left
    /// Arabic text with left-to-right pieces embedded in them, such as JPEG, PNG, WebP, ratios like
    /// 16:9 and the brace tokens. The wording does not mirror the Russian entries one for one. For
    /// example, errors.insufficient_credits first says the balance is insufficient and then gives
    /// {need} and {balance}, while ui.windowStates.insufficient_funds gives only the two amounts.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Ar() => new Dictionary<string, string>
    {
        ["errors.errors.insufficient_credits.message"] = "رصيد الذكاء الاصطناعي غير كافٍ. المطلوب {need}، والرصيد {balance}",
        ["errors.errors.no_spend_permission.message"] = "الحساب هو من يدفع. ليس لديك صلاحية إنفاق رصيد الذكاء الاصطناعي",
        ["errors.errors.storage_mode_restricted.message"] = "معالجة الصور بالذكاء الاصطناعي غير متاحة بعد مع إعدادات تخزين بياناتك. القص والتدوير والخلفية متاحة",
        ["errors.errors.people_consent_required.message"] = "في الصورة أشخاص. أكّد أنك حصلت على موافقتهم على معالجة الصورة",
        ["errors.errors.route_disabled.message"] = "هذه المعالجة غير متاحة مؤقتًا. اختر خيارًا آخر أو عد لاحقًا",
        ["errors.errors.operation_not_available.message"] = "هذا الخيار غير متاح لهذه الصورة",
        ["errors.errors.operations_conflict.message"] = "لا يمكن الجمع بين هذه الخيارات. اختر واحدًا",
        ["errors.errors.client_field_forbidden.message"] = "يحتوي الطلب على حقول يحددها الخادم بنفسه. حدّث التطبيق",
        ["errors.errors.invalid_request.message"] = "الطلب غير صالح",
        ["errors.errors.photo_not_found.message"] = "لم يُعثر على الصورة. ربما حُذفت",
        ["errors.errors.source_invalid.message"] = "لا يمكن معالجة هذا الملف. اختر صورة JPEG أو PNG أو WebP",
        ["errors.errors.quote_expired.message"] = "تم تحديث السعر. تحقق منه وابدأ مجددًا",
        ["errors.errors.source_changed.message"] = "تغيّرت الصورة بعد حساب السعر. تحقق من السعر الجديد",
        ["errors.errors.idempotency_conflict.message"] = "بدأت هذه العملية بالفعل بإعدادات أخرى",
        ["errors.errors.photo_changed_elsewhere.message"] = "تم تغيير هذه الصورة بالفعل على جهاز آخر",
        ["errors.errors.version_in_card.message"] = "هذه النسخة في البطاقة الآن. طبّق نسخة أخرى أولًا",
        ["errors.errors.free_redo_exhausted.message"] = "انتهت الإعادات المجانية لهذا الشهر. يمكنك تشغيل خيار آخر مقابل رسوم أو التواصل مع الدعم",
        ["errors.errors.price_unavailable.message"] = "تعذّر حساب السعر. حاول مجددًا",
        ["errors.errors.wallet_unavailable.message"] = "رصيد الذكاء الاصطناعي غير متاح مؤقتًا. لم يُخصم أي مبلغ. حاول لاحقًا",
        ["errors.errors.concurrency_limit.message"] = "تتم معالجة صور كثيرة في وقت واحد. انتظر حتى تنتهي الحالية",
        ["errors.errors.feature_disabled.message"] = "تحسين الصور بالذكاء الاصطناعي غير مفعّل بعد. القص والتدوير متاحان",
        ["errors.errors.update_required.message"] = "حدّث التطبيق لتحسين الصور",
        ["errors.errors.cancel_window_passed.message"] = "بدأت المعالجة بالفعل ولا يمكن إلغاؤها",
        ["errors.errors.provider_failed.message"] = "تعذّرت معالجة الصورة. لم يُخصم أي مبلغ",
        ["errors.errors.provider_timeout.message"] = "استغرقت المعالجة وقتًا طويلًا جدًا. لم يُخصم أي مبلغ",
        ["errors.errors.similarity_rejected.message"] = "أظهر الفحص أن العنصر تغيّر، فرُفضت النتيجة. لم يُخصم أي مبلغ",
        ["errors.errors.subject_not_separable.message"] = "تعذّر فصل العنصر عن الخلفية بدقة. الصورة الأصلية محفوظة. لم يُخصم أي مبلغ",
        ["errors.errors.dispatch_unknown_unresolved.message"] = "تعذّر تأكيد المعالجة. لم يُخصم أي مبلغ",
        ["errors.errors.internal_error.message"] = "حدث خطأ ما. لم يُخصم أي مبلغ",
        ["errors.errors.apply_failed.message"] = "الصورة جاهزة، لكن تعذّر حفظها",

        ["job.states.reserved.label"] = "جارٍ حفظ المهمة",
        ["job.states.queued.label"] = "في الانتظار",
        ["job.states.processing.label"] = "جارٍ المعالجة",
        ["job.states.dispatch_unknown.label"] = "جارٍ التحقق من الاكتمال",
        ["job.states.checking.label"] = "جارٍ فحص النتيجة",
        ["job.states.settling.label"] = "جارٍ الحفظ",
        ["job.states.ready.label"] = "جاهزة",
        ["job.states.failed.label"] = "فشلت",
        ["job.states.canceled.label"] = "أُلغيت",

        ["job.qualityStates.passed.label"] = "اجتازت الفحص",
        ["job.qualityStates.needs_review.label"] = "ربما تغيّرت التفاصيل. قارن بالأصل",
        ["job.qualityStates.edges_review.label"] = "العنصر يندمج مع الخلفية أو شفاف. تحقق من الحواف",
        ["job.qualityStates.rejected.label"] = "رفض الفحص النتيجة. لم يُخصم أي مبلغ",

        ["job.decisions.types.applied.label"] = "طُبّقت",
        ["job.decisions.types.declined.label"] = "أُبقي الأصل",
        ["job.decisions.types.redo_paid.label"] = "طُلب خيار آخر",
        ["job.decisions.types.redo_free.label"] = "طُلبت إعادة ألطف",
        ["job.decisions.types.restored_original.label"] = "استُعيد الأصل",
        ["job.decisions.types.restored_version.label"] = "استُعيدت النسخة",
        ["job.decisions.types.rated_up.label"] = "أعجبتني",
        ["job.decisions.types.rated_down.label"] = "غير مناسبة",
        ["job.decisions.types.deleted.label"] = "حُذفت من السجل",

        ["job.decisions.downReasons.subject_changed.label"] = "تغيّر العنصر",
        ["job.decisions.downReasons.text_damaged.label"] = "تلف النص",
        ["job.decisions.downReasons.dont_like.label"] = "لم يعجبني المظهر",
        ["job.decisions.downReasons.other.label"] = "أخرى",

        ["job.versionMarks.in_card.label"] = "في البطاقة",
        ["job.versionMarks.not_applied.label"] = "غير مطبّقة",
        ["job.versionMarks.error.label"] = "خطأ",
        ["job.versionMarks.legacy.label"] = "نسخة قديمة",

        ["operations.groups.look.label"] = "تعديل مظهر واحد في كل مرة",
        ["operations.groups.background.label"] = "خلفية واحدة في كل مرة",

        ["operations.operations.auto.label"] = "تحسين الصورة",
        ["operations.operations.auto.hint"] = "إضاءة وألوان طبيعية وتشويش أقل وتنظيف بسيط. يبقى العنصر كما هو.",

        ["operations.operations.light.label"] = "الإضاءة والألوان",
        ["operations.operations.light.hint"] = "السطوع وتوازن الأبيض فقط — أخف تعديل.",

        ["operations.operations.detail.label"] = "أوضح وتشويش أقل",
        ["operations.operations.detail.hint"] = "يزيل التشويش ويزيد الحدة دون هالات على الحواف.",

        ["operations.operations.appeal.label"] = "عرض أفضل",
        ["operations.operations.appeal.labelByKind.food"] = "أشهى",
        ["operations.operations.appeal.labelByKind.product"] = "مظهر المنتج",
        ["operations.operations.appeal.labelByKind.interior"] = "أكثر دفئًا",
        ["operations.operations.appeal.hint"] = "أكثر نضارة وملمسًا وترتيبًا — دون عناصر جديدة.",
        ["operations.operations.appeal.warning"] = "قد يتغيّر العرض قليلًا. قارن بالأصل قبل التطبيق.",

        ["operations.operations.tidy.label"] = "إزالة الفوضى",
        ["operations.operations.tidy.hint"] = "يزيل الفوضى حول العنصر ويكمل السطح نفسه.",

        ["operations.operations.bg_white.label"] = "خلفية بيضاء",
        ["operations.operations.bg_white.hint"] = "العنصر نفسه دون إعادة رسم، على أبيض مع ظل ناعم.",

        ["operations.operations.bg_transparent.label"] = "خلفية شفافة",
        ["operations.operations.bg_transparent.hint"] = "ملف PNG بشفافية حقيقية حول العنصر.",

        ["operations.operations.bg_blur.label"] = "تمويه الخلفية",
        ["operations.operations.bg_blur.hint"] = "يموّه فقط ما خلف العنصر.",

        ["operations.operations.upscale.label"] = "تكبير ×2",
        ["operations.operations.upscale.hint"] = "للصور الصغيرة من قائمة أسعار أو تطبيق مراسلة. دائمًا الخطوة الأخيرة.",

        ["operations.operations.frame.label"] = "المقاس والقص",
        ["operations.operations.frame.hint"] = "قص الصورة أو احتواؤها كاملة بمقاس 1:1، 4:3، 3:4، 16:9، 9:16. مجانًا.",

        ["operations.operations.rotate.label"] = "تدوير",
        ["operations.operations.rotate.hint"] = "يبقى التدوير في المسودة حتى تطبّق الصورة. مجانًا.",

        ["operations.operations.logo_prepare.label"] = "تجهيز الشعار",
        ["operations.operations.logo_prepare.hint"] = "الهوامش والحجم والشفافية — لا يُعاد رسم الشعار أبدًا. مجانًا.",

        ["operations.operations.bg_scene.label"] = "خلفية أخرى…",
        ["operations.operations.bg_scene.hint"] = "العنصر على مشهد تختاره.",

        ["operations.operations.erase.label"] = "إزالة المحدد",
        ["operations.operations.erase.hint"] = "لوّن بالفرشاة ما تريد إزالته.",

        ["operations.operations.extend.label"] = "توسيع الحواف",
        ["operations.operations.extend.hint"] = "يرسم الخلفية فقط لمقاس أعرض.",

        ["operations.operations.straighten.label"] = "تعديل الأفق",
        ["operations.operations.straighten.hint"] = "تدوير مع قص.",

        ["operations.operations.match_style.label"] = "مثل صوري الأخرى",
        ["operations.operations.match_style.hint"] = "إضاءة وخلفية حسب صورة معتمدة من الكتالوج نفسه.",

        ["photo-kinds.kinds.food.label"] = "طعام ومشروبات",
        ["photo-kinds.kinds.food.autoHint"] = "سنوازن الإضاءة ونزيل التشويش. يبقى الطبق كما هو.",
        ["photo-kinds.kinds.food.keep"] = "المكونات، عدد القطع، حجم الحصة، الأواني، مستوى الامتلاء، الزينة",

        ["photo-kinds.kinds.product.label"] = "منتج",
        ["photo-kinds.kinds.product.autoHint"] = "سنوازن الإضاءة واللون. يبقى المنتج كما هو.",
        ["photo-kinds.kinds.product.keep"] = "اللون والشكل، الدرزات، الموصلات، كل حرف على العبوة، الباركود، العيوب",

        ["photo-kinds.kinds.interior.label"] = "ديكور داخلي",
        ["photo-kinds.kinds.interior.autoHint"] = "سنجعلها أكثر إشراقًا. تبقى الغرفة كما هي.",
        ["photo-kinds.kinds.interior.keep"] = "حجم الغرفة، المنظر من النافذة، الأثاث والتجهيزات",

        ["photo-kinds.kinds.service_work.label"] = "عمل المختص",
        ["photo-kinds.kinds.service_work.autoHint"] = "سنوازن الإضاءة. يبقى العمل كما هو.",
        ["photo-kinds.kinds.service_work.keep"] = "العمل نفسه: الشكل، الدرجة اللونية، نتيجة الإجراء",

        ["photo-kinds.kinds.portrait.label"] = "صورة شخصية",
        ["photo-kinds.kinds.portrait.autoHint"] = "سنوازن الإضاءة. يبقى الوجه كما هو.",
        ["photo-kinds.kinds.portrait.keep"] = "الوجه، العمر، الملامح — يجب أن يبقى الشخص معروفًا",

        ["photo-kinds.kinds.cover.label"] = "غلاف",
        ["photo-kinds.kinds.cover.keep"] = "المشهد الرئيسي، اللافتة",

        ["photo-kinds.kinds.logo.label"] = "شعار",
        ["photo-kinds.kinds.logo.keep"] = "الحروف والخط والألوان — يُمنع إعادة الرسم التوليدي",

        ["photo-kinds.kinds.evidence.label"] = "صورة إثبات",
        ["photo-kinds.kinds.evidence.keep"] = "كل شيء: صور «قبل / بعد» والعيوب تُقص وتُدوّر فقط",

        ["pricing.fields.shown"] = "السعر المعروض قبل التشغيل",
        ["pricing.fields.reserved"] = "محجوز",
        ["pricing.fields.charged"] = "مخصوم",
        ["pricing.fields.refunded"] = "مُعاد",
        ["pricing.fields.platformSubsidy"] = "تتحمله المنصة",
        ["pricing.labels.beforeRun"] = "≈ {price} ({usd}) · يُخصم فقط إذا جهزت الصورة",
        ["pricing.labels.afterRun"] = "خُصم {usd}",
        ["pricing.labels.freeNote"] = "الدفع مقابل المعالجة. التطبيق والعودة إلى الأصل مجانًا.",
        ["pricing.labels.freeBackgroundLeft"] = "خلفية مجانية اليوم: {left} من {total}",
        ["pricing.labels.freeRedo"] = "إعادة بلطف أكثر · مجانًا",

        ["ui.actions.pick_photo.label"] = "اختيار صورة",
        ["ui.actions.take_photo.label"] = "التقاط صورة",
        ["ui.actions.run.label"] = "تحسين · {price}",
        ["ui.actions.continue.label"] = "متابعة العمل",
        ["ui.actions.apply.label"] = "تطبيق الصورة",
        ["ui.actions.check_differences.label"] = "فحص الفروق",
        ["ui.actions.redo_free.label"] = "إعادة بلطف أكثر · مجانًا",
        ["ui.actions.redo_paid.label"] = "خيار آخر · {price}",
        ["ui.actions.retry_paid.label"] = "إعادة · {price}",
        ["ui.actions.retry_apply.label"] = "إعادة الحفظ",
        ["ui.actions.retry_quote.label"] = "حاول مجددًا",
        ["ui.actions.topup.label"] = "شحن رصيد الذكاء الاصطناعي",
        ["ui.actions.frame.label"] = "المقاس والقص",
        ["ui.actions.check_connection.label"] = "فحص الاتصال",
        ["ui.actions.compare_current.label"] = "مقارنة بالحالية",
        ["ui.actions.save_separate.label"] = "حفظ كصورة منفصلة",
        ["ui.actions.keep_original.label"] = "إبقاء الأصل",
        ["ui.actions.confirm_consent.label"] = "لديّ الموافقة",
        ["ui.actions.update_app.label"] = "تحديث التطبيق",
        ["ui.actions.keep_enhanced.label"] = "إبقاء المحسّنة",
        ["ui.actions.tune.label"] = "ضبط…",
        ["ui.actions.cancel.label"] = "إلغاء",
        ["ui.actions.close.label"] = "إغلاق",

        ["ui.windowStates.no_photo.text"] = "أضف الصورة التي تريد تحسينها",
        ["ui.windowStates.ready.text"] = "الطريقة والسعر",
        ["ui.windowStates.starting.text"] = "جارٍ حفظ المهمة…",
        ["ui.windowStates.processing.text"] = "جارٍ تحسين الصورة. يمكنك إغلاق النافذة — ستُحفظ النتيجة",
        ["ui.windowStates.slow.text"] = "ما زالت المعالجة جارية. لا داعي للتشغيل مجددًا",
        ["ui.windowStates.result.text"] = "خُصم {price}. تحقق من الألوان والتفاصيل والنصوص",
        ["ui.windowStates.needs_review.text"] = "ربما تغيّرت التفاصيل. قارن بالأصل",
        ["ui.windowStates.error.text"] = "تعذّرت معالجة الصورة. لم يُخصم أي مبلغ",
        ["ui.windowStates.apply_failed.text"] = "الصورة جاهزة، لكن تعذّر حفظها",
        ["ui.windowStates.insufficient_funds.text"] = "المطلوب للتشغيل {need}. الرصيد {balance}",
        ["ui.windowStates.no_permission.text"] = "الحساب هو من يدفع. ليس لديك صلاحية إنفاق رصيد الذكاء الاصطناعي",
        ["ui.windowStates.unavailable.text"] = "معالجة الصور بالذكاء الاصطناعي غير متاحة بعد مع إعدادات التخزين لديك",
        ["ui.windowStates.offline.text"] = "انقطع الاتصال. المهمة محفوظة — سنتحقق من النتيجة عند عودتك إلى الإنترنت",
        ["ui.windowStates.conflict.text"] = "تم تغيير هذه الصورة بالفعل على جهاز آخر",
        ["ui.windowStates.update_required.text"] = "حدّث التطبيق لتحسين الصور",
    };
}
