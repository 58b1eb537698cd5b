/*
 * Supplies the Armenian strings for the PhotoEnhance contract as one flat lookup table from dotted
 * keys to display text. The key's leading segments name its group: error messages, job states,
 * quality checks, decisions and down-vote reasons, version marks, operations and their hints,
 * photo kinds, pricing fields and labels, and UI actions and window states. Some texts hold brace
 * placeholders such as {need}, {balance}, {price}, {usd}, {left} and {total}, which stay literal
 * here, so a caller that displays them must fill those names in. Nothing is cached: each call to
 * hy builds the table again.
 */
using System.Collections.Generic;

namespace Garvora.Business.PhotoEnhance;

/// <summary>
/// Armenian text of the PhotoEnhance contract copy: the error messages,
/// the job state, quality, decision and version labels, the operation and
/// photo-kind texts, the pricing labels and the UI action and window-state
/// strings.
/// </summary>
public static partial class PhotoEnhanceContractLocales
{
    /// <summary>
    /// Each call allocates a new Dictionary through the indexer-style initializer. Because each
    /// entry is an indexer assignment, a repeated key would silently keep the last value instead of
    /// throwing. The default string comparer is ordinal and case-sensitive, so a lookup must match
    /// the exact key text, including doubled segments such as "errors.errors." and
    /// "operations.operations.". For example, "job.states.ready.label" returns "Պատրաստ է", but
    /// "Job.States.Ready.label" finds nothing. On a missing key, the IReadOnlyDictionary indexer
    /// throws KeyNotFoundException, while TryGetValue returns false.
    /// </summary>
    private static IReadOnlyDictionary<string, string> hy() =>
        new Dictionary<string, string>
        {
            // —— errors ————————————————————————————————————————————
            ["errors.errors.insufficient_credits.message"] =
                "ԱԻ մնացորդը բավարար չէ։ Անհրաժեշտ է {need}, մնացորդը՝ {balance}",
            ["errors.errors.no_spend_permission.message"] =
                "Գործարկումները վճարում է հաշիվը։ Դուք ԱԻ մնացորդը ծախսելու իրավունք չունեք",
            ["errors.errors.storage_mode_restricted.message"] =
                "Ձեր տվյալների պահպանման կարգավորումների դեպքում լուսանկարների ԱԻ մշակումը դեռ հասանելի չէ։ Հասանելի են կադրը, պտույտը և ֆոնը",
            ["errors.errors.people_consent_required.message"] =
                "Լուսանկարում մարդիկ կան։ Հաստատեք, որ ունեք նրանց համաձայնությունը լուսանկարի մշակման համար",
            ["errors.errors.route_disabled.message"] =
                "Այս մշակումը ժամանակավորապես հասանելի չէ։ Ընտրեք մեկ ուրիշը կամ վերադարձեք ավելի ուշ",
            ["errors.errors.operation_not_available.message"] =
                "Այս մշակումը հասանելի չէ այս լուսանկարի համար",
            ["errors.errors.operations_conflict.message"] =
                "Այս մշակումները հնարավոր չէ համատեղել։ Ընտրեք մեկը",
            ["errors.errors.client_field_forbidden.message"] =
                "Հարցումը պարունակում է դաշտեր, որոնք սահմանում է սերվերը։ Թարմացրեք հավելվածը",
            ["errors.errors.invalid_request.message"] = "Սխալ հարցում",
            ["errors.errors.photo_not_found.message"] =
                "Լուսանկարը չի գտնվել։ Հնարավոր է՝ այն ջնջվել է",
            ["errors.errors.source_invalid.message"] =
                "Այս ֆայլը հնարավոր չէ մշակել։ Ընտրեք JPEG, PNG կամ WebP լուսանկար",
            ["errors.errors.quote_expired.message"] =
                "Գինը թարմացվել է։ Ստուգեք այն և նորից գործարկեք",
            ["errors.errors.source_changed.message"] =
                "Լուսանկարը փոխվել է գնի հաշվարկից հետո։ Ստուգեք նոր գինը",
            ["errors.errors.idempotency_conflict.message"] =
                "Այս գործարկումն արդեն սկսվել է այլ կարգավորումներով",
            ["errors.errors.photo_changed_elsewhere.message"] =
                "Այս լուսանկարն արդեն փոխվել է մեկ այլ սարքում",
            ["errors.errors.version_in_card.message"] =
                "Այս տարբերակն այժմ քարտում է։ Նախ կիրառեք մեկ այլ տարբերակ",
            ["errors.errors.free_redo_exhausted.message"] =
                "Այս ամսվա անվճար կրկնություններն ավարտվել են։ Կարող եք վճարովի գործարկել այլ տարբերակ կամ գրել աջակցությանը",
            ["errors.errors.price_unavailable.message"] =
                "Չհաջողվեց հաշվել գինը։ Կրկնեք",
            ["errors.errors.wallet_unavailable.message"] =
                "ԱԻ մնացորդը ժամանակավորապես անհասանելի է։ Ոչինչ չի գանձվել։ Փորձեք ավելի ուշ",
            ["errors.errors.concurrency_limit.message"] =
                "Միաժամանակ չափազանց շատ լուսանկարներ են մշակվում։ Սպասեք ընթացիկների ավարտին",
            ["errors.errors.feature_disabled.message"] =
                "Լուսանկարների ԱԻ բարելավումը դեռ միացված չէ։ Հասանելի են կադրը և պտույտը",
            ["errors.errors.update_required.message"] =
                "Թարմացրեք հավելվածը՝ լուսանկարները բարելավելու համար",
            ["errors.errors.cancel_window_passed.message"] =
                "Մշակումն արդեն սկսվել է, այն չեղարկել հնարավոր չէ",
            ["errors.errors.provider_failed.message"] =
                "Չհաջողվեց մշակել լուսանկարը։ Ոչինչ չի գանձվել",
            ["errors.errors.provider_timeout.message"] =
                "Մշակումը չափազանց երկար տևեց։ Ոչինչ չի գանձվել",
            ["errors.errors.similarity_rejected.message"] =
                "Ստուգումը ցույց տվեց, որ առարկան փոխվել է, և մերժեց արդյունքը։ Ոչինչ չի գանձվել",
            ["errors.errors.subject_not_separable.message"] =
                "Չհաջողվեց կոկիկ առանձնացնել առարկան ֆոնից։ Բնօրինակ լուսանկարը պահպանված է։ Ոչինչ չի գանձվել",
            ["errors.errors.dispatch_unknown_unresolved.message"] =
                "Չհաջողվեց հաստատել մշակումը։ Ոչինչ չի գանձվել",
            ["errors.errors.internal_error.message"] =
                "Ինչ-որ բան այն չէ։ Ոչինչ չի գանձվել",
            ["errors.errors.apply_failed.message"] =
                "Լուսանկարը պատրաստ է, բայց այն պահպանել չհաջողվեց",

            // —— job states —————————————————————————————————————————
            ["job.states.reserved.label"] = "Պահպանում ենք առաջադրանքը",
            ["job.states.queued.label"] = "Հերթում",
            ["job.states.processing.label"] = "Մշակում ենք",
            ["job.states.dispatch_unknown.label"] = "Ստուգում ենք ավարտը",
            ["job.states.checking.label"] = "Ստուգում ենք արդյունքը",
            ["job.states.settling.label"] = "Պահպանում ենք",
            ["job.states.ready.label"] = "Պատրաստ է",
            ["job.states.failed.label"] = "Չհաջողվեց",
            ["job.states.canceled.label"] = "Չեղարկված է",

            // —— quality states ————————————————————————————————————
            ["job.qualityStates.passed.label"] = "Ստուգումն անցել է",
            ["job.qualityStates.needs_review.label"] =
                "Մանրամասները կարող էին փոխվել։ Համեմատեք բնօրինակի հետ",
            ["job.qualityStates.edges_review.label"] =
                "Առարկան միաձուլվում է ֆոնին կամ կիսաթափանցիկ է․ ստուգեք եզրերը",
            ["job.qualityStates.rejected.label"] =
                "Ստուգումը մերժեց արդյունքը։ Ոչինչ չի գանձվել",

            // —— decisions —————————————————————————————————————————
            ["job.decisions.types.applied.label"] = "Կիրառված է",
            ["job.decisions.types.declined.label"] = "Թողնված է բնօրինակը",
            ["job.decisions.types.redo_paid.label"] = "Պահանջվել է այլ տարբերակ",
            ["job.decisions.types.redo_free.label"] = "Պահանջվել է զգույշ կրկնություն",
            ["job.decisions.types.restored_original.label"] = "Բնօրինակը վերադարձված է",
            ["job.decisions.types.restored_version.label"] = "Տարբերակը վերադարձված է",
            ["job.decisions.types.rated_up.label"] = "Հավանել է",
            ["job.decisions.types.rated_down.label"] = "Չի համապատասխանում",
            ["job.decisions.types.deleted.label"] = "Ջնջված է պատմությունից",
            ["job.decisions.downReasons.subject_changed.label"] = "Առարկան փոխվել է",
            ["job.decisions.downReasons.text_damaged.label"] = "Գրությունը փչացել է",
            ["job.decisions.downReasons.dont_like.label"] = "Ձևավորումը դուր չի գալիս",
            ["job.decisions.downReasons.other.label"] = "Այլ",

            // —— version marks ———————————————————————————————————
            ["job.versionMarks.in_card.label"] = "Քարտում",
            ["job.versionMarks.not_applied.label"] = "Կիրառված չէ",
            ["job.versionMarks.error.label"] = "Սխալ",
            ["job.versionMarks.legacy.label"] = "Հին տարբերակ",

            // —— operation groups ————————————————————————————————
            ["operations.groups.look.label"] = "Տեսքի մեկ ուղղում մեկ գործարկման համար",
            ["operations.groups.background.label"] = "Մեկ ֆոն մեկ գործարկման համար",

            // —— operations ————————————————————————————————————————
            ["operations.operations.auto.label"] = "Բարելավել լուսանկարը",
            ["operations.operations.auto.hint"] =
                "Լույս, բնական գույներ, ավելի քիչ աղմուկ, մանր մաքրում։ Առարկան մնում է նույնը։",
            ["operations.operations.light.label"] = "Լույս և գույներ",
            ["operations.operations.light.hint"] =
                "Միայն պայծառություն և սպիտակի բալանս՝ ամենազգույշ ուղղումը։",
            ["operations.operations.detail.label"] = "Ավելի հստակ, քիչ աղմուկ",
            ["operations.operations.detail.hint"] =
                "Հեռացնում է աղմուկը և ավելացնում հստակություն՝ առանց եզրերի լուսապսակի։",
            ["operations.operations.appeal.label"] = "Ավելի լավ մատուցում",
            ["operations.operations.appeal.labelByKind.food"] = "Ավելի ախորժելի",
            ["operations.operations.appeal.labelByKind.product"] = "Ապրանքային տեսք",
            ["operations.operations.appeal.labelByKind.interior"] = "Ավելի հարմարավետ",
            ["operations.operations.appeal.hint"] =
                "Ավելի թարմ, ավելի ռելիեֆային, ավելի կոկիկ՝ առանց նոր առարկաների։",
            ["operations.operations.appeal.warning"] =
                "Մատուցումը կարող է մի փոքր փոխվել։ Կիրառելուց առաջ համեմատեք բնօրինակի հետ։",
            ["operations.operations.tidy.label"] = "Հեռացնել ավելորդը շուրջը",
            ["operations.operations.tidy.hint"] =
                "Հեռացնում է անկարգությունը առարկայի շուրջ և շարունակում նույն մակերեսը։",
            ["operations.operations.bg_white.label"] = "Սպիտակ ֆոն",
            ["operations.operations.bg_white.hint"] =
                "Առարկան ինքը, առանց վերագծման, սպիտակ ֆոնի վրա՝ մեղմ ստվերով։",
            ["operations.operations.bg_transparent.label"] = "Թափանցիկ ֆոն",
            ["operations.operations.bg_transparent.hint"] =
                "PNG՝ առարկայի շուրջ իրական թափանցիկությամբ։",
            ["operations.operations.bg_blur.label"] = "Լղոզել ֆոնը",
            ["operations.operations.bg_blur.hint"] =
                "Լղոզում է միայն այն, ինչ առարկայի հետևում է։",
            ["operations.operations.upscale.label"] = "Մեծացնել ×2",
            ["operations.operations.upscale.hint"] =
                "Գնացուցակից և մեսենջերից վերցված փոքր լուսանկարների համար։ Միշտ վերջին քայլն է։",
            ["operations.operations.frame.label"] = "Ձևաչափ և կադր",
            ["operations.operations.frame.hint"] =
                "Կտրել կամ ամբողջությամբ տեղավորել 1:1, 4:3, 3:4, 16:9, 9:16 ձևաչափով։ Անվճար։",
            ["operations.operations.rotate.label"] = "Պտտել",
            ["operations.operations.rotate.hint"] =
                "Պտույտը պահվում է սևագրում, մինչև կիրառեք լուսանկարը։ Անվճար։",
            ["operations.operations.logo_prepare.label"] = "Պատրաստել լոգոն",
            ["operations.operations.logo_prepare.hint"] =
                "Լուսանցքներ, չափ և թափանցիկություն․ նշանը երբեք չի վերագծվում։ Անվճար։",
            ["operations.operations.bg_scene.label"] = "Այլ ֆոն…",
            ["operations.operations.bg_scene.hint"] = "Առարկան ընտրված տեսարանում։",
            ["operations.operations.erase.label"] = "Հեռացնել նշվածը",
            ["operations.operations.erase.hint"] = "Վրձնով ներկեք այն, ինչ պետք է հեռացնել։",
            ["operations.operations.extend.label"] = "Լրացնել եզրերը",
            ["operations.operations.extend.hint"] =
                "Լրացնում է միայն ֆոնը ավելի լայն ձևաչափի համար։",
            ["operations.operations.straighten.label"] = "Ուղղել հորիզոնը",
            ["operations.operations.straighten.hint"] = "Պտույտ՝ կտրումով։",
            ["operations.operations.match_style.label"] = "Ինչպես իմ մյուս լուսանկարները",
            ["operations.operations.match_style.hint"] =
                "Լույսն ու ֆոնը՝ նույն կատալոգի հավանված լուսանկարի նման։",

            // —— photo kinds ———————————————————————————————————————
            ["photo-kinds.kinds.food.label"] = "Ուտելիք և ըմպելիքներ",
            ["photo-kinds.kinds.food.autoHint"] =
                "Կհավասարեցնենք լույսը և կհեռացնենք աղմուկը։ Ուտեստը կմնա նույնը։",
            ["photo-kinds.kinds.food.keep"] =
                "Բաղադրություն, կտորների քանակ, բաժնի չափ, սպասք, լցվածության մակարդակ, զարդարանք",
            ["photo-kinds.kinds.product.label"] = "Ապրանք",
            ["photo-kinds.kinds.product.autoHint"] =
                "Կհավասարեցնենք լույսը և գույնը։ Ապրանքը կմնա նույնը։",
            ["photo-kinds.kinds.product.keep"] =
                "Գույն և ձև, կարեր, միակցիչներ, փաթեթավորման յուրաքանչյուր տառ, շտրիխկոդ, թերություններ",
            ["photo-kinds.kinds.interior.label"] = "Ինտերիեր",
            ["photo-kinds.kinds.interior.autoHint"] =
                "Կդարձնենք ավելի լուսավոր։ Սենյակը կմնա նույնը։",
            ["photo-kinds.kinds.interior.keep"] =
                "Սենյակի չափը, տեսարանը պատուհանից, կահույք և սարքավորումներ",
            ["photo-kinds.kinds.service_work.label"] = "Վարպետի աշխատանք",
            ["photo-kinds.kinds.service_work.autoHint"] =
                "Կհավասարեցնենք լույսը։ Աշխատանքը կմնա նույնը։",
            ["photo-kinds.kinds.service_work.keep"] =
                "Աշխատանքն ինքը՝ ձև, երանգ, ընթացակարգի արդյունք",
            ["photo-kinds.kinds.portrait.label"] = "Դիմանկար",
            ["photo-kinds.kinds.portrait.autoHint"] =
                "Կհավասարեցնենք լույսը։ Դեմքը կմնա նույնը։",
            ["photo-kinds.kinds.portrait.keep"] =
                "Դեմք, տարիք, առանձնահատկություններ․ մարդը պետք է ճանաչելի մնա",
            ["photo-kinds.kinds.cover.label"] = "Շապիկ",
            ["photo-kinds.kinds.cover.keep"] = "Կենտրոնական սյուժե, ցուցանակ",
            ["photo-kinds.kinds.logo.label"] = "Լոգո",
            ["photo-kinds.kinds.logo.keep"] =
                "Տառեր, տառատեսակ, գույներ․ գեներատիվ վերագծումն արգելված է",
            ["photo-kinds.kinds.evidence.label"] = "Ապացուցողական լուսանկար",
            ["photo-kinds.kinds.evidence.keep"] =
                "Ամեն ինչ․ «առաջ / հետո» և թերությունների լուսանկարները միայն կտրվում և պտտվում են",

            // —— pricing ————————————————————————————————————————————
            ["pricing.fields.shown"] = "Գործարկումից առաջ ցուցադրված գին",
            ["pricing.fields.reserved"] = "Ամրագրված",
            ["pricing.fields.charged"] = "Գանձված",
            ["pricing.fields.refunded"] = "Վերադարձված",
            ["pricing.fields.platformSubsidy"] = "Ծածկված է հարթակի կողմից",
            ["pricing.labels.beforeRun"] =
                "≈ {price} ({usd}) · կգանձվի միայն, եթե լուսանկարը պատրաստ լինի",
            ["pricing.labels.afterRun"] = "Գանձվել է {usd}",
            ["pricing.labels.freeNote"] =
                "Վճարում եք մշակման համար։ Կիրառելը և բնօրինակին վերադառնալն անվճար են։",
            ["pricing.labels.freeBackgroundLeft"] = "Այսօրվա անվճար ֆոն՝ {left}՝ {total}-ից",
            ["pricing.labels.freeRedo"] = "Կրկնել ավելի զգույշ · անվճար",

            // —— UI strings ————————————————————————————————————————
            ["ui.actions.pick_photo.label"] = "Ընտրել լուսանկար",
            ["ui.actions.take_photo.label"] = "Լուսանկարել",
            ["ui.actions.run.label"] = "Բարելավել · {price}",
            ["ui.actions.continue.label"] = "Շարունակել աշխատանքը",
            ["ui.actions.apply.label"] = "Կիրառել լուսանկարը",
            ["ui.actions.check_differences.label"] = "Ստուգել տարբերությունները",
            ["ui.actions.redo_free.label"] = "Կրկնել ավելի զգույշ · անվճար",
            ["ui.actions.redo_paid.label"] = "Այլ տարբերակ · {price}",
            ["ui.actions.retry_paid.label"] = "Կրկնել · {price}",
            ["ui.actions.retry_apply.label"] = "Կրկին պահպանել",
            ["ui.actions.retry_quote.label"] = "Կրկնել",
            ["ui.actions.topup.label"] = "Համալրել ԱԻ մնացորդը",
            ["ui.actions.frame.label"] = "Ձևաչափ և կադր",
            ["ui.actions.check_connection.label"] = "Ստուգել կապը",
            ["ui.actions.compare_current.label"] = "Համեմատել ընթացիկի հետ",
            ["ui.actions.save_separate.label"] = "Պահպանել առանձին լուսանկարով",
            ["ui.actions.keep_original.label"] = "Թողնել բնօրինակը",
            ["ui.actions.confirm_consent.label"] = "Համաձայնություն կա",
            ["ui.actions.update_app.label"] = "Թարմացնել հավելվածը",
            ["ui.actions.keep_enhanced.label"] = "Թողնել բարելավվածը",
            ["ui.actions.tune.label"] = "Կարգավորել…",
            ["ui.actions.cancel.label"] = "Չեղարկել",
            ["ui.actions.close.label"] = "Փակել",

            ["ui.windowStates.no_photo.text"] =
                "Ավելացրեք լուսանկարը, որը պետք է բարելավել",
            ["ui.windowStates.ready.text"] = "Բաղադրատոմս և գին",
            ["ui.windowStates.starting.text"] = "Պահպանում ենք առաջադրանքը…",
            ["ui.windowStates.processing.text"] =
                "Բարելավում ենք լուսանկարը։ Կարող եք փակել պատուհանը․ արդյունքը կպահպանվի",
            ["ui.windowStates.slow.text"] =
                "Մշակումը դեռ ընթանում է։ Նորից գործարկել պետք չէ",
            ["ui.windowStates.result.text"] =
                "Գանձվել է {price}։ Ստուգեք գույները, մանրամասները և գրությունները",
            ["ui.windowStates.needs_review.text"] =
                "Մանրամասները կարող էին փոխվել։ Համեմատեք բնօրինակի հետ",
            ["ui.windowStates.error.text"] =
                "Չհաջողվեց մշակել լուսանկարը։ Ոչինչ չի գանձվել",
            ["ui.windowStates.apply_failed.text"] =
                "Լուսանկարը պատրաստ է, բայց այն պահպանել չհաջողվեց",
            ["ui.windowStates.insufficient_funds.text"] =
                "Գործարկման համար անհրաժեշտ է {need}։ Մնացորդը՝ {balance}",
            ["ui.windowStates.no_permission.text"] =
                "Գործարկումները վճարում է հաշիվը։ Դուք ԱԻ մնացորդը ծախսելու իրավունք չունեք",
            ["ui.windowStates.unavailable.text"] =
                "Ձեր պահպանման կարգավորումների դեպքում լուսանկարների ԱԻ մշակումը դեռ հասանելի չէ",
            ["ui.windowStates.offline.text"] =
                "Կապը խզվեց։ Առաջադրանքը պահպանված է․ արդյունքը կստուգենք, երբ կապը վերականգնվի",
            ["ui.windowStates.conflict.text"] = "Այս լուսանկարն արդեն փոխվել է մեկ այլ սարքում",
            ["ui.windowStates.update_required.text"] =
                "Թարմացրեք հավելվածը՝ լուսանկարները բարելավելու համար",
        };
}
