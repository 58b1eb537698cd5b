/*
 * Resolves client-facing strings for the photo enhancement surface in two steps: a request locale
 * is reduced to a lowercase base language code, and a flat dotted key is then looked up in that
 * language's table. Normalize feeds Text. Text normalizes the locale and looks it up in
 * Dictionaries, and tries the key only when that first lookup succeeds. A miss at either step
 * returns null. The ka method builds one such per-language table from scratch on every call. Its
 * keys follow the contract path layout, covering error messages, job state and decision labels,
 * operation labels and hints, photo kind details, pricing labels, and UI actions and window
 * states.
 */
using System.Collections.Generic;

namespace Garvora.Business.PhotoEnhance;

/// <summary>
/// Client-side strings for the photo enhancement surface, keyed by contract path and
/// grouped per locale. Locale lookup uses the base language after normalization.
/// </summary>
public static partial class PhotoEnhanceContractLocales
{
    /// <summary>
    /// Maps the request locale to a dictionary: `nb`/`nn` → `no`, `pt-BR`/`pt` → `pt`.
    /// </summary>
    public static string Normalize(string locale)
    {
        // The locale is lowercased with the invariant culture, so "PT-BR" and "pt-br" behave the
        // same. It is then split on either '-' or '_', and only the first segment is kept,
        // dropping any region or script part. For example, "NB_no" becomes "nb_no", splits into
        // "nb" and "no", and keeps "nb". Split without options always returns at least one
        // element, so indexing [0] cannot go out of range. An empty locale yields an empty segment
        // that passes through the switch unchanged. A null locale throws at ToLowerInvariant
        // before any lookup happens.
        var language = locale.ToLowerInvariant().Split('-', '_')[0];

        // Only the listed base codes are rewritten: "nb" and "nn" both collapse to "no", "ge"
        // becomes "ka", "iw" becomes "he", and "in" becomes "id". Every other code is returned as
        // is, including "pt" from "pt-BR". The rewrite runs after the split, so "iw-IL" and "iw"
        // both end up as "he". A table keyed under an alias such as "nb" would never be reached,
        // because Normalize never outputs that alias. Supporting a new alias therefore means
        // adding an arm here that points it at the target code.
        return language switch
        {
            "nb" or "nn" => "no",
            "ge" => "ka",
            "iw" => "he",
            "in" => "id",
            _ => language
        };
    }

    /// <summary>
    /// Null when the locale or the key is not covered.
    /// </summary>
    public static string Text(string key, string locale) =>
        Dictionaries.TryGetValue(Normalize(locale), out var dictionary) &&
        dictionary.TryGetValue(key, out var text)
            ? text
            : null;

    /// <summary>
    /// The expression body builds a new dictionary on each call instead of caching one, so every
    /// caller gets its own instance. No comparer is passed, so keys match exactly and
    /// case-sensitively: "ui.actions.run.label" and "UI.actions.run.label" are different keys. With
    /// the indexer-style initializer, a repeated key silently overwrites the earlier value instead
    /// of throwing. Values store brace placeholders such as {need}, {balance}, {price}, {usd},
    /// {left} and {total} verbatim. Not every kind has every field: cover, logo and evidence have
    /// label and keep entries but no autoHint, so looking up those autoHint keys in this table
    /// misses.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ka() =>
        new Dictionary<string, string>
        {
            ["errors.errors.insufficient_credits.message"] = "AI-კრედიტები არ არის საკმარისი. საჭიროა {need}, ნაშთი — {balance}",
            ["errors.errors.no_spend_permission.message"] = "გაშვებას იხდის ანგარიში. თქვენ არ გაქვთ AI-კრედიტების ხარჯვის უფლება",
            ["errors.errors.storage_mode_restricted.message"] = "თქვენი მონაცემების შენახვის პარამეტრებით ფოტოს AI-დამუშავება ჯერ მიუწვდომელია. ხელმისაწვდომია კადრი, მობრუნება და ფონი",
            ["errors.errors.people_consent_required.message"] = "ფოტოზე ადამიანები არიან. დაადასტურეთ, რომ გაქვთ მათი თანხმობა ფოტოს დამუშავებაზე",
            ["errors.errors.route_disabled.message"] = "ეს დამუშავება დროებით მიუწვდომელია. აირჩიეთ სხვა ან მოგვიანებით დაბრუნდით",
            ["errors.errors.operation_not_available.message"] = "ეს დამუშავება ამ ფოტოსთვის მიუწვდომელია",
            ["errors.errors.operations_conflict.message"] = "ამ დამუშავებების გაერთიანება შეუძლებელია. აირჩიეთ ერთი",
            ["errors.errors.client_field_forbidden.message"] = "მოთხოვნა შეიცავს ველებს, რომლებსაც სერვერი თავად აყენებს. განაახლეთ აპლიკაცია",
            ["errors.errors.invalid_request.message"] = "არასწორი მოთხოვნა",
            ["errors.errors.photo_not_found.message"] = "ფოტო ვერ მოიძებნა. შესაძლოა, წაშლილია",
            ["errors.errors.source_invalid.message"] = "ამ ფაილის დამუშავება ვერ მოხერხდება. აირჩიეთ JPEG, PNG ან WebP ფოტო",
            ["errors.errors.quote_expired.message"] = "ფასი განახლდა. შეამოწმეთ და ხელახლა გაუშვით",
            ["errors.errors.source_changed.message"] = "ფასის გამოთვლის შემდეგ ფოტო შეიცვალა. შეამოწმეთ ახალი ფასი",
            ["errors.errors.idempotency_conflict.message"] = "ეს გაშვება უკვე დაწყებულია სხვა პარამეტრებით",
            ["errors.errors.photo_changed_elsewhere.message"] = "ეს ფოტო უკვე შეიცვალა სხვა მოწყობილობაზე",
            ["errors.errors.version_in_card.message"] = "ეს ვერსია ახლა ბარათშია. ჯერ სხვა გამოიყენეთ",
            ["errors.errors.free_redo_exhausted.message"] = "ამ თვის უფასო გამეორებები ამოიწურა. შეგიძლიათ სხვა ვარიანტი ფასიანად გაუშვათ ან მისწეროთ მხარდაჭერას",
            ["errors.errors.price_unavailable.message"] = "ფასის გამოთვლა ვერ მოხერხდა. გაიმეორეთ",
            ["errors.errors.wallet_unavailable.message"] = "AI-კრედიტები დროებით მიუწვდომელია. თანხა არ ჩამოჭრილა. სცადეთ მოგვიანებით",
            ["errors.errors.concurrency_limit.message"] = "ერთდროულად ძალიან ბევრი ფოტო მუშავდება. დაელოდეთ მიმდინარეების დასრულებას",
            ["errors.errors.feature_disabled.message"] = "ფოტოს AI-გაუმჯობესება ჯერ ჩართული არ არის. ხელმისაწვდომია კადრი და მობრუნება",
            ["errors.errors.update_required.message"] = "ფოტოების გასაუმჯობესებლად განაახლეთ აპლიკაცია",
            ["errors.errors.cancel_window_passed.message"] = "დამუშავება უკვე დაიწყო, მისი გაუქმება შეუძლებელია",
            ["errors.errors.provider_failed.message"] = "ფოტოს დამუშავება ვერ მოხერხდა. თანხა არ ჩამოჭრილა",
            ["errors.errors.provider_timeout.message"] = "დამუშავებამ ძალიან დიდხანს გასტანა. თანხა არ ჩამოჭრილა",
            ["errors.errors.similarity_rejected.message"] = "შემოწმებამ აჩვენა, რომ საგანი შეიცვალა, და შედეგი უარყო. თანხა არ ჩამოჭრილა",
            ["errors.errors.subject_not_separable.message"] = "საგნის ფონისგან სუფთად გამოყოფა ვერ მოხერხდა. ორიგინალი ფოტო შენახულია. თანხა არ ჩამოჭრილა",
            ["errors.errors.dispatch_unknown_unresolved.message"] = "დამუშავების დადასტურება ვერ მოხერხდა. თანხა არ ჩამოჭრილა",
            ["errors.errors.internal_error.message"] = "რაღაც შეცდომა მოხდა. თანხა არ ჩამოჭრილა",
            ["errors.errors.apply_failed.message"] = "ფოტო მზადაა, მაგრამ მისი შენახვა ვერ მოხერხდა",
            ["job.states.reserved.label"] = "დავალება ინახება",
            ["job.states.queued.label"] = "რიგშია",
            ["job.states.processing.label"] = "მუშავდება",
            ["job.states.dispatch_unknown.label"] = "დასრულება მოწმდება",
            ["job.states.checking.label"] = "შედეგი მოწმდება",
            ["job.states.settling.label"] = "ინახება",
            ["job.states.ready.label"] = "მზადაა",
            ["job.states.failed.label"] = "ვერ მოხერხდა",
            ["job.states.canceled.label"] = "გაუქმდა",
            ["job.qualityStates.passed.label"] = "შემოწმება გავლილია",
            ["job.qualityStates.needs_review.label"] = "დეტალები შეიძლება შეცვლილიყო. შეადარეთ ორიგინალს",
            ["job.qualityStates.edges_review.label"] = "საგანი ერწყმის ფონს ან ნახევრად გამჭვირვალეა — შეამოწმეთ კიდეები",
            ["job.qualityStates.rejected.label"] = "შემოწმებამ შედეგი უარყო. თანხა არ ჩამოჭრილა",
            ["job.decisions.types.applied.label"] = "გამოყენებულია",
            ["job.decisions.types.declined.label"] = "დატოვებულია ორიგინალი",
            ["job.decisions.types.redo_paid.label"] = "მოთხოვნილია სხვა ვარიანტი",
            ["job.decisions.types.redo_free.label"] = "მოთხოვნილია ფრთხილი გამეორება",
            ["job.decisions.types.restored_original.label"] = "ორიგინალი დაბრუნდა",
            ["job.decisions.types.restored_version.label"] = "ვერსია დაბრუნდა",
            ["job.decisions.types.rated_up.label"] = "მოეწონა",
            ["job.decisions.types.rated_down.label"] = "არ ერგება",
            ["job.decisions.types.deleted.label"] = "წაიშალა ისტორიიდან",
            ["job.decisions.downReasons.subject_changed.label"] = "საგანი შეიცვალა",
            ["job.decisions.downReasons.text_damaged.label"] = "წარწერა დაზიანდა",
            ["job.decisions.downReasons.dont_like.label"] = "გაფორმება არ მომწონს",
            ["job.decisions.downReasons.other.label"] = "სხვა",
            ["job.versionMarks.in_card.label"] = "ბარათში",
            ["job.versionMarks.not_applied.label"] = "არ არის გამოყენებული",
            ["job.versionMarks.error.label"] = "შეცდომა",
            ["job.versionMarks.legacy.label"] = "ძველი ვერსია",
            ["operations.groups.look.label"] = "იერსახის ერთი შესწორება ერთ გაშვებაზე",
            ["operations.groups.background.label"] = "ერთი ფონი ერთ გაშვებაზე",
            ["operations.operations.auto.label"] = "ფოტოს გაუმჯობესება",
            ["operations.operations.auto.hint"] = "განათება, ბუნებრივი ფერები, ნაკლები ხმაური, მცირე გაწმენდა. საგანი იგივე რჩება.",
            ["operations.operations.light.label"] = "განათება და ფერები",
            ["operations.operations.light.hint"] = "მხოლოდ სიკაშკაშე და თეთრის ბალანსი — ყველაზე ფრთხილი შესწორება.",
            ["operations.operations.detail.label"] = "უფრო მკვეთრი, ნაკლები ხმაური",
            ["operations.operations.detail.hint"] = "აშორებს ხმაურს და მატებს სიმკვეთრეს კიდეებზე ნათელი შარავანდის გარეშე.",
            ["operations.operations.appeal.label"] = "უკეთესი წარდგენა",
            ["operations.operations.appeal.labelByKind.food"] = "უფრო მადისაღმძვრელი",
            ["operations.operations.appeal.labelByKind.product"] = "სასაქონლო იერი",
            ["operations.operations.appeal.labelByKind.interior"] = "უფრო მყუდრო",
            ["operations.operations.appeal.hint"] = "უფრო ახალი, ფაქტურული, მოწესრიგებული — ახალი საგნების გარეშე.",
            ["operations.operations.appeal.warning"] = "წარდგენა შეიძლება ოდნავ შეიცვალოს. გამოყენებამდე შეადარეთ ორიგინალს.",
            ["operations.operations.tidy.label"] = "ზედმეტის მოშორება",
            ["operations.operations.tidy.hint"] = "აშორებს არეულობას საგნის გარშემო და აგრძელებს იმავე ზედაპირს.",
            ["operations.operations.bg_white.label"] = "თეთრი ფონი",
            ["operations.operations.bg_white.hint"] = "თავად საგანი, ხელახლა დახატვის გარეშე, თეთრ ფონზე რბილი ჩრდილით.",
            ["operations.operations.bg_transparent.label"] = "გამჭვირვალე ფონი",
            ["operations.operations.bg_transparent.hint"] = "PNG ნამდვილი გამჭვირვალობით საგნის გარშემო.",
            ["operations.operations.bg_blur.label"] = "ფონის გაბუნდოვნება",
            ["operations.operations.bg_blur.hint"] = "აბუნდოვნებს მხოლოდ იმას, რაც საგნის უკანაა.",
            ["operations.operations.upscale.label"] = "ზომის გაზრდა ×2",
            ["operations.operations.upscale.hint"] = "ფასების სიიდან ან მესენჯერიდან აღებული პატარა ფოტოებისთვის. ყოველთვის ბოლო ნაბიჯია.",
            ["operations.operations.frame.label"] = "ფორმატი და კადრი",
            ["operations.operations.frame.hint"] = "ამოჭრა ან მთლიანად ჩატევა 1:1, 4:3, 3:4, 16:9, 9:16 ფორმატში. უფასოდ.",
            ["operations.operations.rotate.label"] = "მობრუნება",
            ["operations.operations.rotate.hint"] = "მობრუნება ინახება მონახაზში, სანამ ფოტოს არ გამოიყენებთ. უფასოდ.",
            ["operations.operations.logo_prepare.label"] = "ლოგოს მომზადება",
            ["operations.operations.logo_prepare.hint"] = "არეები, ზომა და გამჭვირვალობა — ნიშანი არასოდეს იხატება ხელახლა. უფასოდ.",
            ["operations.operations.bg_scene.label"] = "სხვა ფონი…",
            ["operations.operations.bg_scene.hint"] = "საგანი არჩეულ სცენაზე.",
            ["operations.operations.erase.label"] = "მონიშნულის მოშორება",
            ["operations.operations.erase.hint"] = "ფუნჯით გადასვით ის, რაც უნდა მოშორდეს.",
            ["operations.operations.extend.label"] = "კიდეების დასრულება",
            ["operations.operations.extend.hint"] = "ახატავს მხოლოდ ფონს უფრო ფართო ფორმატისთვის.",
            ["operations.operations.straighten.label"] = "ჰორიზონტის გასწორება",
            ["operations.operations.straighten.hint"] = "მობრუნება ამოჭრით.",
            ["operations.operations.match_style.label"] = "ჩემი სხვა ფოტოების მსგავსად",
            ["operations.operations.match_style.hint"] = "განათება და ფონი იმავე კატალოგის მოწონებული ფოტოს მიხედვით.",
            ["photo-kinds.kinds.food.label"] = "საკვები და სასმელები",
            ["photo-kinds.kinds.food.autoHint"] = "გავათანაბრებთ განათებას და მოვაშორებთ ხმაურს. კერძი იგივე დარჩება.",
            ["photo-kinds.kinds.food.keep"] = "შემადგენლობა, ნაჭრების რაოდენობა, ულუფის ზომა, ჭურჭელი, შევსების დონე, მორთულობა",
            ["photo-kinds.kinds.product.label"] = "პროდუქტი",
            ["photo-kinds.kinds.product.autoHint"] = "გავათანაბრებთ განათებას და ფერს. პროდუქტი იგივე დარჩება.",
            ["photo-kinds.kinds.product.keep"] = "ფერი და ფორმა, ნაკერები, შემაერთებლები, შეფუთვის ყოველი ასო, შტრიხკოდი, დეფექტები",
            ["photo-kinds.kinds.interior.label"] = "ინტერიერი",
            ["photo-kinds.kinds.interior.autoHint"] = "გავანათებთ. ოთახი იგივე დარჩება.",
            ["photo-kinds.kinds.interior.keep"] = "ოთახის ზომა, ხედი ფანჯრიდან, ავეჯი და აღჭურვილობა",
            ["photo-kinds.kinds.service_work.label"] = "ოსტატის ნამუშევარი",
            ["photo-kinds.kinds.service_work.autoHint"] = "გავათანაბრებთ განათებას. ნამუშევარი იგივე დარჩება.",
            ["photo-kinds.kinds.service_work.keep"] = "თავად ნამუშევარი: ფორმა, ელფერი, პროცედურის შედეგი",
            ["photo-kinds.kinds.portrait.label"] = "პორტრეტი",
            ["photo-kinds.kinds.portrait.autoHint"] = "გავათანაბრებთ განათებას. სახე იგივე დარჩება.",
            ["photo-kinds.kinds.portrait.keep"] = "სახე, ასაკი, ნიშნები — ადამიანი ცნობადი უნდა დარჩეს",
            ["photo-kinds.kinds.cover.label"] = "ყდა",
            ["photo-kinds.kinds.cover.keep"] = "ცენტრალური სიუჟეტი, აბრა",
            ["photo-kinds.kinds.logo.label"] = "ლოგო",
            ["photo-kinds.kinds.logo.keep"] = "ასოები, შრიფტი, ფერები — გენერაციული ხელახლა დახატვა აკრძალულია",
            ["photo-kinds.kinds.evidence.label"] = "მტკიცებულების ფოტო",
            ["photo-kinds.kinds.evidence.keep"] = "ყველაფერი: „მანამდე / შემდეგ“ და დეფექტების ფოტოები მხოლოდ იჭრება და ტრიალდება",
            ["pricing.fields.shown"] = "გაშვებამდე ნაჩვენები ფასი",
            ["pricing.fields.reserved"] = "რეზერვი",
            ["pricing.fields.charged"] = "ჩამოიჭრა",
            ["pricing.fields.refunded"] = "დაბრუნდა",
            ["pricing.fields.platformSubsidy"] = "დაფარა პლატფორმამ",
            ["pricing.labels.beforeRun"] = "≈ {price} ({usd}) · ჩამოიჭრება მხოლოდ მაშინ, თუ ფოტო მზად იქნება",
            ["pricing.labels.afterRun"] = "ჩამოიჭრა {usd}",
            ["pricing.labels.freeNote"] = "იხდით დამუშავებაში. გამოყენება და ორიგინალზე დაბრუნება უფასოა.",
            ["pricing.labels.freeBackgroundLeft"] = "დღეს უფასო ფონი: {left} / {total}",
            ["pricing.labels.freeRedo"] = "უფრო ფრთხილად გადაკეთება · უფასოდ",
            ["ui.actions.pick_photo.label"] = "ფოტოს არჩევა",
            ["ui.actions.take_photo.label"] = "ფოტოს გადაღება",
            ["ui.actions.run.label"] = "გაუმჯობესება · {price}",
            ["ui.actions.continue.label"] = "მუშაობის გაგრძელება",
            ["ui.actions.apply.label"] = "ფოტოს გამოყენება",
            ["ui.actions.check_differences.label"] = "განსხვავებების შემოწმება",
            ["ui.actions.redo_free.label"] = "უფრო ფრთხილად გადაკეთება · უფასოდ",
            ["ui.actions.redo_paid.label"] = "სხვა ვარიანტი · {price}",
            ["ui.actions.retry_paid.label"] = "გამეორება · {price}",
            ["ui.actions.retry_apply.label"] = "შენახვის გამეორება",
            ["ui.actions.retry_quote.label"] = "გამეორება",
            ["ui.actions.topup.label"] = "AI-კრედიტების შევსება",
            ["ui.actions.frame.label"] = "ფორმატი და კადრი",
            ["ui.actions.check_connection.label"] = "კავშირის შემოწმება",
            ["ui.actions.compare_current.label"] = "მიმდინარესთან შედარება",
            ["ui.actions.save_separate.label"] = "ცალკე ფოტოდ შენახვა",
            ["ui.actions.keep_original.label"] = "ორიგინალის დატოვება",
            ["ui.actions.confirm_consent.label"] = "თანხმობა მაქვს",
            ["ui.actions.update_app.label"] = "აპლიკაციის განახლება",
            ["ui.actions.keep_enhanced.label"] = "გაუმჯობესებულის დატოვება",
            ["ui.actions.tune.label"] = "მორგება…",
            ["ui.actions.cancel.label"] = "გაუქმება",
            ["ui.actions.close.label"] = "დახურვა",
            ["ui.windowStates.no_photo.text"] = "დაამატეთ ფოტო, რომელიც უნდა გაუმჯობესდეს",
            ["ui.windowStates.ready.text"] = "რეცეპტი და ფასი",
            ["ui.windowStates.starting.text"] = "დავალება ინახება…",
            ["ui.windowStates.processing.text"] = "ფოტოს ვაუმჯობესებთ. შეგიძლიათ დახუროთ ფანჯარა — შედეგი შეინახება",
            ["ui.windowStates.slow.text"] = "დამუშავება ჯერ კიდევ მიმდინარეობს. ხელახლა გაშვება საჭირო არ არის",
            ["ui.windowStates.result.text"] = "ჩამოიჭრა {price}. შეამოწმეთ ფერები, დეტალები და წარწერები",
            ["ui.windowStates.needs_review.text"] = "დეტალები შეიძლება შეცვლილიყო. შეადარეთ ორიგინალს",
            ["ui.windowStates.error.text"] = "ფოტოს დამუშავება ვერ მოხერხდა. თანხა არ ჩამოჭრილა",
            ["ui.windowStates.apply_failed.text"] = "ფოტო მზადაა, მაგრამ მისი შენახვა ვერ მოხერხდა",
            ["ui.windowStates.insufficient_funds.text"] = "გასაშვებად საჭიროა {need}. ნაშთი — {balance}",
            ["ui.windowStates.no_permission.text"] = "გაშვებას იხდის ანგარიში. თქვენ არ გაქვთ AI-კრედიტების ხარჯვის უფლება",
            ["ui.windowStates.unavailable.text"] = "თქვენი შენახვის პარამეტრებით ფოტოს AI-დამუშავება ჯერ მიუწვდომელია",
            ["ui.windowStates.offline.text"] = "კავშირი გაწყდა. დავალება შენახულია — შედეგს შევამოწმებთ, როცა კავშირი აღდგება",
            ["ui.windowStates.conflict.text"] = "ეს ფოტო უკვე შეიცვალა სხვა მოწყობილობაზე",
            ["ui.windowStates.update_required.text"] = "ფოტოების გასაუმჯობესებლად განაახლეთ აპლიკაცია"
        };
}
