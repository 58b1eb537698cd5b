/*
 * Holds every user-visible string of the point-of-sale screen that sells a membership package.
 * English defaults sit on the property declarations, and a table holds one text set per language.
 * Each locale entry is built with an object initializer, so any property the entry does not list
 * keeps the English default from its declaration. ForLocale reduces a locale tag such as "pt-BR"
 * to its lowercase language part, maps a few alternative codes, and returns the shared instance
 * for that language or the English one. Several texts are templates with tokens such as {n},
 * {amount} and {pct}, which callers replace through Fill after choosing the text set.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Pos.Money.Membership;

/// <summary>The localized texts of the PoS membership SALE screen, in 44 locales.</summary>
public sealed record PosMembershipSaleTexts()
{
    /// <summary>
    /// Label of the entry that opens the sale screen. In English it has the same wording as Title,
    /// but the two are separate init properties, so a locale can word them differently. For
    /// example, az uses a short verb phrase here and a noun phrase for Title. It has no token, so
    /// Fill would return it unchanged.
    /// </summary>
    public string MenuAction { get; init; } = "Sell a membership";
    /// <summary>
    /// Heading of the sale screen. Like every property in this record it is init-only. After
    /// construction it can change only by building a new record, for example with a with
    /// expression, which copies the instance and leaves the shared object returned by ForLocale as
    /// it was.
    /// </summary>
    public string Title { get; init; } = "Sell a membership";
    /// <summary>
    /// Label for choosing the package. The English texts use "package" for what is offered and
    /// "membership" for what the guest ends up holding, and the translations keep that split. For
    /// example, de uses "Paket" here but "Abo" for ReceiptLine, so changing one term does not mean
    /// the other should change.
    /// </summary>
    public string PlanLabel { get; init; } = "Package";
    /// <summary>
    /// Message for a package list that is empty. It is separate from PlansLoadError, which covers a
    /// load that failed, so an empty result and a failed request can be told apart on screen.
    /// NoPlansHint carries the follow-up advice, so this line stays short.
    /// </summary>
    public string NoPlans { get; init; } = "No packages to sell";
    /// <summary>
    /// Tells the user where visit or balance packages are created and says subscriptions are sold
    /// online with a saved card, not on this screen. The section name is quoted inside the string,
    /// and each translation uses its own name and quote style: «Abonos» in es, „Abos“ in de. If
    /// that section is renamed, the quoted names here need the same change, because nothing links
    /// them.
    /// </summary>
    public string NoPlansHint { get; init; }
        = "Create a visit or balance package in “Memberships”. Subscriptions are sold online with a saved card.";
    /// <summary>
    /// Message for a failed load of the package list. It has no token, so no error detail is
    /// inserted into it.
    /// </summary>
    public string PlansLoadError { get; init; } = "Could not load packages";
    /// <summary>
    /// Progress text shown while packages load. The trailing ellipsis is the single character …,
    /// not three dots. An ordinal comparison against this string, in a test for example, must use
    /// that character.
    /// </summary>
    public string Loading { get; init; } = "Loading…";
    /// <summary>
    /// Template whose {n} token takes the visit count. Fill(Visits, "n", "10") gives "10 visits".
    /// Fill matches the token ordinally and exactly, so "{N}" or "{ n }" would not be replaced and
    /// would stay in the output as typed. Translations put the token where their grammar needs it;
    /// lt and pl put it after a colon, as in "Wizyt: {n}". For that reason callers fill the
    /// template rather than joining a number to a fixed word.
    /// </summary>
    public string Visits { get; init; } = "{n} visits";
    /// <summary>
    /// Template whose {amount} token takes a money value. Fill only inserts text and does no number
    /// or currency formatting, so the value must arrive already formatted. For example,
    /// Fill(Balance, "amount", "€50.00") gives "Balance €50.00", while passing a raw "50" would
    /// print "Balance 50".
    /// </summary>
    public string Balance { get; init; } = "Balance {amount}";
    /// <summary>
    /// Template for the validity period in days. It reuses the token name {n} from Visits, and Fill
    /// cannot tell the two apart, so each template must receive its own number. Fill(Validity, "n",
    /// "90") gives "Valid 90 days". Some locales abbreviate the unit, such as ru "Срок {n} дн.", so
    /// a caller should not add its own unit word.
    /// </summary>
    public string Validity { get; init; } = "Valid {n} days";
    /// <summary>
    /// Label for the sale price field, with no token. The texts treat the sale price and the
    /// package price as separate values: DiscountNote reports the gap between them as a percentage
    /// of the package price.
    /// </summary>
    public string PriceLabel { get; init; } = "Sale price";
    /// <summary>
    /// Needs two Fill calls, one for {pct} and one for {amount}. For example,
    /// Fill(Fill(DiscountNote, "pct", "20"), "amount", "$50.00") gives "Discount 20% off the
    /// package price $50.00". The percent sign is literal in the template, so pct must be a bare
    /// number; passing "20%" prints "20%%". The order of the calls matters only if an inserted
    /// value itself contains the other token's text. The tr entry puts the sign before the token
    /// ("%{pct}"), which is one more reason to keep the sign out of the value.
    /// </summary>
    public string DiscountNote { get; init; } = "Discount {pct}% off the package price {amount}";
    /// <summary>
    /// Heading of the guest fields, whose inputs use NamePlaceholder and PhonePlaceholder. It has
    /// no token and names the person buying the membership.
    /// </summary>
    public string GuestLabel { get; init; } = "Guest";
    /// <summary>
    /// Placeholder text for the guest name input. Any locale entry that does not set this property
    /// shows the English "Name" from this default, because an object initializer only overwrites
    /// the properties it lists.
    /// </summary>
    public string NamePlaceholder { get; init; } = "Name";
    /// <summary>
    /// Placeholder text for the guest phone input. Together with the name input it forms the guest
    /// details that GuestRequired refers to.
    /// </summary>
    public string PhonePlaceholder { get; init; } = "Phone";
    /// <summary>
    /// Message for missing guest details. Its wording asks for a name or a phone, so either one
    /// alone meets what the text describes. This property only carries the message; nothing in this
    /// type checks the inputs or decides when to show it.
    /// </summary>
    public string GuestRequired { get; init; } = "Enter the guest’s name or phone";
    /// <summary>
    /// Label above the payment method choice. The choice is offered through PayCash, PayCard and
    /// PaySplit, and the split option brings in the two split texts below it.
    /// </summary>
    public string TenderLabel { get; init; } = "Payment";
    /// <summary>
    /// Option label for paying the whole price in cash. It has no token.
    /// </summary>
    public string PayCash { get; init; } = "Cash";
    /// <summary>
    /// Option label for paying the whole price by card. A locale entry that leaves this property
    /// out shows the English "Card" from this default.
    /// </summary>
    public string PayCard { get; init; } = "Card";
    /// <summary>
    /// Option label for dividing the price between cash and card. Choosing it brings in
    /// SplitCashLabel for the cash input, SplitCardRest for the remainder, and SplitInvalid for a
    /// cash part that is out of range.
    /// </summary>
    public string PaySplit { get; init; } = "Cash + card";
    /// <summary>
    /// Label for the cash amount typed in during a split payment. The card share is not entered
    /// separately; the texts present it as the remainder through SplitCardRest.
    /// </summary>
    public string SplitCashLabel { get; init; } = "Cash part";
    /// <summary>
    /// Shows the card share of a split payment through the {amount} token. By the wording of these
    /// texts that share is the price minus the cash part. For example, with a price of 100.00 and
    /// 30.00 in cash, the remainder 70.00 filled in gives "By card: 70.00". No subtraction happens
    /// in this type; only the formatted result is inserted.
    /// </summary>
    public string SplitCardRest { get; init; } = "By card: {amount}";
    /// <summary>
    /// States the allowed range for the cash part of a split: strictly above zero and strictly
    /// below the price. With a price of 100.00, a cash part of 0 or of 100.00 is outside the range,
    /// since either would leave one of the two tenders at nothing. Anything from 0.01 to 99.99 is
    /// inside. The message enforces nothing by itself.
    /// </summary>
    public string SplitInvalid { get; init; }
        = "The cash part must be more than zero and less than the price";
    /// <summary>
    /// Note, without a token, that a sold membership is a prepayment held until the guest uses the
    /// visits, not revenue at the moment of sale. It is text only and changes no amount anywhere in
    /// this type.
    /// </summary>
    public string LiabilityHint { get; init; }
        = "A membership is not revenue: it is a prepayment until the guest uses the visits.";
    /// <summary>
    /// Caption of the confirm button, with {amount} for the price being charged. Fill(Confirm,
    /// "amount", "$45.00") gives "Sell for $45.00". Translations move the amount to wherever it
    /// fits, such as ja "{amount}で販売" or tr "{amount} karşılığında sat". The caption must therefore
    /// always be built through Fill, never by joining the amount to a fixed prefix.
    /// </summary>
    public string Confirm { get; init; } = "Sell for {amount}";
    /// <summary>
    /// Progress text shown while the sale is saved. Like Loading, it ends with the single ellipsis
    /// character.
    /// </summary>
    public string Saving { get; init; } = "Saving…";
    /// <summary>
    /// Label of the button that leaves the sale screen without selling. It has no token.
    /// </summary>
    public string Cancel { get; init; } = "Cancel";
    /// <summary>
    /// Name of the item line for the membership on the receipt. It is a noun naming the item,
    /// unlike MenuAction, which is phrased as an action. Several locales use the same word here as
    /// in CouponTitle.
    /// </summary>
    public string ReceiptLine { get; init; } = "Membership";
    /// <summary>
    /// Heading shown after the membership has been created. It is separate from IssuedToast, the
    /// short confirmation message, so the two can be worded differently in each locale.
    /// </summary>
    public string Issued { get; init; } = "Membership issued";
    /// <summary>
    /// Label next to the membership code shown after issue. CodeOnceWarning, displayed with it,
    /// tells staff how the code reaches the guest.
    /// </summary>
    public string CodeLabel { get; init; } = "Membership code";
    /// <summary>
    /// Tells staff the code is displayed only once, so by this text the guest or the printed
    /// receipt keep the only copy. The em dash and the typographic apostrophes are literal
    /// characters in the string, so an ordinal comparison against it must use the same characters.
    /// </summary>
    public string CodeOnceWarning { get; init; }
        = "The code is shown only once — give it to the guest or keep the printed receipt.";
    /// <summary>
    /// Label of the button that closes the screen after a successful sale. It has no token.
    /// </summary>
    public string Done { get; init; } = "Done";
    /// <summary>
    /// Short confirmation that the membership was sold, separate from the Issued heading.
    /// </summary>
    public string IssuedToast { get; init; } = "Membership sold";
    /// <summary>
    /// Failure message for the case where the membership was not issued and no money was taken. It
    /// pairs with IssueErrorCharged. This type has no logic to choose between the two, so whatever
    /// reports the failure must know whether a card payment went through before picking one. The
    /// wrong choice would tell staff the opposite of what happened to the money.
    /// </summary>
    public string IssueError { get; init; } = "Membership was not issued — no money was taken";
    /// <summary>
    /// Failure message for a card charge that succeeded while the membership was not created. It
    /// tells staff either to issue the membership by hand in the “Memberships” section at the same
    /// price or to refund the payment, so the sale can be finished or undone. It has no token, so
    /// the price is not written into the message.
    /// </summary>
    public string IssueErrorCharged { get; init; }
        = "The card was charged, but the membership was not issued — issue it in “Memberships” at this price or refund the payment";
    /// <summary>
    /// Title of the coupon meant for the guest, as opposed to the staff texts above. In English it
    /// matches ReceiptLine, so the receipt and the coupon name the item the same way.
    /// </summary>
    public string CouponTitle { get; init; } = "Membership";
    /// <summary>
    /// Line on the coupon telling the guest to show the code at the counter on a visit. It has no
    /// token.
    /// </summary>
    public string CouponHint { get; init; } = "Show this code at the counter on your visit.";
    /// <summary>
    /// Label placed next to the expiry date on the coupon. It has no token, so the date is never
    /// inserted by Fill and is shown beside the label. Some translations already end with a colon,
    /// such as az, kk and uz, so a caller should not add another one.
    /// </summary>
    public string CouponExpires { get; init; } = "Valid until";

    /// <summary>
    /// The English text set, built entirely from the property defaults. It must stay declared above
    /// ByLocale, because static field initializers run in textual order. If it came after, the
    /// ["en"] entry would capture null and ForLocale("en") would return null. ForLocale also
    /// returns this object for any code it cannot find, so "en" and an unknown locale get the
    /// identical instance.
    /// </summary>
    private static readonly PosMembershipSaleTexts En = new();

    /// <summary>
    /// Maps lowercase language codes to their text sets. The Ordinal comparer makes lookups
    /// case-sensitive and independent of culture, which is why ForLocale lowercases before looking
    /// up; a key written in upper case here would never match. Entries use indexer syntax, so a
    /// repeated key would quietly replace the earlier entry instead of throwing, as Add would.
    /// Every instance is built once when the type is initialized and shared by all callers, and
    /// this type never writes to the dictionary after that.
    /// </summary>
    private static readonly Dictionary<string, PosMembershipSaleTexts> ByLocale = new(StringComparer.Ordinal)
    {
        ["en"] = En,
        ["ar"] = new PosMembershipSaleTexts
        {
            MenuAction = "بيع بطاقة عضوية", Title = "بيع بطاقة عضوية", PlanLabel = "باقة",
            NoPlans = "لا توجد باقات للبيع", NoPlansHint = "أنشئ باقة زيارات أو رصيد في «بطاقات العضوية». تُباع الاشتراكات عبر الإنترنت ببطاقة محفوظة.",
            PlansLoadError = "تعذّر تحميل الباقات", Loading = "جارٍ التحميل…",
            Visits = "{n} زيارات", Balance = "الرصيد {amount}", Validity = "صالحة لمدة {n} يومًا",
            PriceLabel = "سعر البيع", DiscountNote = "خصم {pct}% من سعر الباقة {amount}",
            GuestLabel = "ضيف", NamePlaceholder = "الاسم", PhonePlaceholder = "الهاتف",
            GuestRequired = "أدخل اسم الضيف أو هاتفه", TenderLabel = "الدفع", PayCash = "نقدًا",
            PayCard = "بطاقة", PaySplit = "نقدًا + بطاقة", SplitCashLabel = "الجزء النقدي",
            SplitCardRest = "بالبطاقة: {amount}",
            SplitInvalid = "يجب أن يكون الجزء النقدي أكبر من الصفر وأقل من السعر",
            LiabilityHint = "بطاقة العضوية ليست إيرادًا: إنها دفعة مقدمة إلى أن يستخدم الضيف الزيارات.",
            Confirm = "بيع بمبلغ {amount}", Saving = "جارٍ الحفظ…", Cancel = "إلغاء",
            ReceiptLine = "بطاقة عضوية", Issued = "صدرت بطاقة العضوية",
            CodeLabel = "رمز بطاقة العضوية", CodeOnceWarning = "يظهر الرمز مرة واحدة فقط — سلّمه للضيف أو احتفظ بالإيصال المطبوع.",
            Done = "تم", IssuedToast = "بيعت بطاقة العضوية",
            IssueError = "لم تصدر بطاقة العضوية — لم يُسحب أي مبلغ",
            IssueErrorCharged = "سُحب المبلغ من البطاقة لكن بطاقة العضوية لم تصدر — أصدرها في «بطاقات العضوية» بهذا السعر أو أعد المبلغ",
            CouponTitle = "بطاقة عضوية", CouponHint = "اعرض هذا الرمز عند الصندوق أثناء الزيارة.",
            CouponExpires = "صالحة حتى",
        },
        ["az"] = new PosMembershipSaleTexts
        {
            MenuAction = "Abonement sat", Title = "Abonementin satışı", PlanLabel = "Paket",
            NoPlans = "Satış üçün paket yoxdur", NoPlansHint = "“Abonementlər” bölməsində ziyarət və ya balans paketi yaradın. Abunələr onlayn şəkildə saxlanmış kartla satılır.",
            PlansLoadError = "Paketləri yükləmək alınmadı", Loading = "Yüklənir…",
            Visits = "{n} ziyarət", Balance = "Balans {amount}", Validity = "Müddət: {n} gün",
            PriceLabel = "Satış qiyməti", DiscountNote = "Paket qiymətindən {pct}% endirim {amount}",
            GuestLabel = "Qonaq", NamePlaceholder = "Ad", PhonePlaceholder = "Telefon",
            GuestRequired = "Qonağın adını və ya telefonunu daxil edin", TenderLabel = "Ödəniş",
            PayCash = "Nağd", PayCard = "Kart", PaySplit = "Nağd + kart", SplitCashLabel = "Nağd hissə",
            SplitCardRest = "Kartla: {amount}",
            SplitInvalid = "Nağd hissə sıfırdan çox və qiymətdən az olmalıdır",
            LiabilityHint = "Abonement gəlir deyil: qonaq ziyarətlərdən istifadə edənə qədər avansdır.",
            Confirm = "{amount} qiymətinə sat", Saving = "Saxlanılır…", Cancel = "Ləğv et",
            ReceiptLine = "Abonement", Issued = "Abonement verildi", CodeLabel = "Abonement kodu",
            CodeOnceWarning = "Kod yalnız bir dəfə göstərilir — onu qonağa verin və ya çap olunmuş çeki saxlayın.",
            Done = "Hazırdır", IssuedToast = "Abonement satıldı",
            IssueError = "Abonement verilmədi — pul alınmadı",
            IssueErrorCharged = "Kartdan pul çıxıldı, amma abonement verilmədi — onu “Abonementlər” bölməsində bu qiymətə verin və ya ödənişi qaytarın",
            CouponTitle = "Abonement", CouponHint = "Ziyarət zamanı bu kodu kassada göstərin.", CouponExpires = "Etibarlıdır:",
        },
        ["bg"] = new PosMembershipSaleTexts
        {
            MenuAction = "Продажба на абонаментна карта", Title = "Продажба на абонаментна карта", PlanLabel = "Пакет",
            NoPlans = "Няма пакети за продажба", NoPlansHint = "Създайте пакет посещения или баланс в „Абонаментни карти“. Абонаментите се продават онлайн със запазена карта.",
            PlansLoadError = "Пакетите не можаха да се заредят", Loading = "Зареждане…",
            Visits = "{n} посещения", Balance = "Баланс {amount}", Validity = "Валидна {n} дни",
            PriceLabel = "Продажна цена", DiscountNote = "Отстъпка {pct}% от цената на пакета {amount}",
            GuestLabel = "Гост", NamePlaceholder = "Име", PhonePlaceholder = "Телефон",
            GuestRequired = "Въведете името или телефона на госта", TenderLabel = "Плащане",
            PayCash = "В брой", PayCard = "Карта", PaySplit = "В брой + карта",
            SplitCashLabel = "Част в брой", SplitCardRest = "С карта: {amount}",
            SplitInvalid = "Частта в брой трябва да е над нула и под цената",
            LiabilityHint = "Абонаментната карта не е приход: това е аванс, докато гостът не използва посещенията.",
            Confirm = "Продай за {amount}", Saving = "Запазване…", Cancel = "Отказ",
            ReceiptLine = "Абонаментна карта", Issued = "Абонаментната карта е издадена",
            CodeLabel = "Код на абонаментната карта",
            CodeOnceWarning = "Кодът се показва само веднъж — дайте го на госта или запазете отпечатаната бележка.",
            Done = "Готово", IssuedToast = "Абонаментната карта е продадена",
            IssueError = "Абонаментната карта не е издадена — парите не са взети",
            IssueErrorCharged = "Картата е таксувана, но абонаментната карта не е издадена — издайте я в „Абонаментни карти“ на тази цена или върнете плащането",
            CouponTitle = "Абонаментна карта", CouponHint = "Покажете този код на касата при посещение.", CouponExpires = "Валидна до",
        },
        ["bn"] = new PosMembershipSaleTexts
        {
            MenuAction = "সদস্যপদ বিক্রি করুন", Title = "সদস্যপদ বিক্রি", PlanLabel = "প্যাকেজ",
            NoPlans = "বিক্রির জন্য কোনো প্যাকেজ নেই", NoPlansHint = "“সদস্যপদ” বিভাগে ভিজিট বা ব্যালেন্স প্যাকেজ তৈরি করুন। সাবস্ক্রিপশন অনলাইনে সংরক্ষিত কার্ডে বিক্রি হয়।",
            PlansLoadError = "প্যাকেজ লোড করা যায়নি", Loading = "লোড হচ্ছে…",
            Visits = "{n}টি ভিজিট", Balance = "ব্যালেন্স {amount}", Validity = "মেয়াদ {n} দিন",
            PriceLabel = "বিক্রয়মূল্য", DiscountNote = "প্যাকেজের মূল্য {amount} থেকে {pct}% ছাড়",
            GuestLabel = "অতিথি", NamePlaceholder = "নাম", PhonePlaceholder = "ফোন",
            GuestRequired = "অতিথির নাম বা ফোন লিখুন", TenderLabel = "পেমেন্ট", PayCash = "নগদ",
            PayCard = "কার্ড", PaySplit = "নগদ + কার্ড", SplitCashLabel = "নগদ অংশ",
            SplitCardRest = "কার্ডে: {amount}",
            SplitInvalid = "নগদ অংশ শূন্যের বেশি এবং মূল্যের কম হতে হবে",
            LiabilityHint = "সদস্যপদ আয় নয়: অতিথি ভিজিট ব্যবহার না করা পর্যন্ত এটি অগ্রিম।",
            Confirm = "{amount}-এ বিক্রি করুন", Saving = "সংরক্ষণ হচ্ছে…", Cancel = "বাতিল",
            ReceiptLine = "সদস্যপদ", Issued = "সদস্যপদ ইস্যু হয়েছে", CodeLabel = "সদস্যপদের কোড",
            CodeOnceWarning = "কোড একবারই দেখানো হয় — অতিথিকে দিন বা ছাপা রসিদ রেখে দিন।",
            Done = "সম্পন্ন", IssuedToast = "সদস্যপদ বিক্রি হয়েছে",
            IssueError = "সদস্যপদ ইস্যু হয়নি — টাকা নেওয়া হয়নি",
            IssueErrorCharged = "কার্ড থেকে টাকা কাটা হয়েছে, কিন্তু সদস্যপদ ইস্যু হয়নি — “সদস্যপদ” বিভাগে এই মূল্যে ইস্যু করুন বা পেমেন্ট ফেরত দিন",
            CouponTitle = "সদস্যপদ", CouponHint = "ভিজিটে এই কোডটি কাউন্টারে দেখান।", CouponExpires = "মেয়াদ পর্যন্ত",
        },
        ["cs"] = new PosMembershipSaleTexts
        {
            MenuAction = "Prodat permanentku", Title = "Prodej permanentky", PlanLabel = "Balíček",
            NoPlans = "Žádné balíčky k prodeji", NoPlansHint = "Vytvořte balíček návštěv nebo zůstatku v „Permanentkách“. Předplatné se prodává online s uloženou kartou.",
            PlansLoadError = "Balíčky se nepodařilo načíst", Loading = "Načítání…",
            Visits = "{n} návštěv", Balance = "Zůstatek {amount}", Validity = "Platnost {n} dní",
            PriceLabel = "Prodejní cena", DiscountNote = "Sleva {pct} % z ceny balíčku {amount}",
            GuestLabel = "Host", NamePlaceholder = "Jméno", PhonePlaceholder = "Telefon",
            GuestRequired = "Zadejte jméno nebo telefon hosta", TenderLabel = "Platba",
            PayCash = "Hotovost", PayCard = "Karta", PaySplit = "Hotovost + karta",
            SplitCashLabel = "Hotovostní část", SplitCardRest = "Kartou: {amount}",
            SplitInvalid = "Hotovostní část musí být větší než nula a menší než cena",
            LiabilityHint = "Permanentka není tržba: je to záloha, dokud host nevyužije návštěvy.",
            Confirm = "Prodat za {amount}", Saving = "Ukládání…", Cancel = "Zrušit",
            ReceiptLine = "Permanentka", Issued = "Permanentka vydána", CodeLabel = "Kód permanentky",
            CodeOnceWarning = "Kód se zobrazí jen jednou — předejte ho hostovi nebo uschovejte vytištěný účet.",
            Done = "Hotovo", IssuedToast = "Permanentka prodána",
            IssueError = "Permanentka nebyla vydána — peníze nebyly strženy",
            IssueErrorCharged = "Karta byla zatížena, ale permanentka nebyla vydána — vydejte ji v „Permanentkách“ za tuto cenu nebo platbu vraťte",
            CouponTitle = "Permanentka", CouponHint = "Při návštěvě ukažte tento kód na pokladně.", CouponExpires = "Platí do",
        },
        ["da"] = new PosMembershipSaleTexts
        {
            MenuAction = "Sælg klippekort", Title = "Salg af klippekort", PlanLabel = "Pakke",
            NoPlans = "Ingen pakker at sælge", NoPlansHint = "Opret en besøgs- eller saldopakke i »Klippekort«. Abonnementer sælges online med gemt kort.",
            PlansLoadError = "Pakkerne kunne ikke indlæses", Loading = "Indlæser…",
            Visits = "{n} besøg", Balance = "Saldo {amount}", Validity = "Gyldigt {n} dage",
            PriceLabel = "Salgspris", DiscountNote = "Rabat {pct} % af pakkeprisen {amount}",
            GuestLabel = "Gæst", NamePlaceholder = "Navn", PhonePlaceholder = "Telefon",
            GuestRequired = "Angiv gæstens navn eller telefon", TenderLabel = "Betaling",
            PayCash = "Kontant", PayCard = "Kort", PaySplit = "Kontant + kort",
            SplitCashLabel = "Kontantdel", SplitCardRest = "Med kort: {amount}",
            SplitInvalid = "Kontantdelen skal være større end nul og mindre end prisen",
            LiabilityHint = "Et klippekort er ikke omsætning: det er en forudbetaling, til gæsten har brugt besøgene.",
            Confirm = "Sælg for {amount}", Saving = "Gemmer…", Cancel = "Annuller",
            ReceiptLine = "Klippekort", Issued = "Klippekort udstedt", CodeLabel = "Klippekortets kode",
            CodeOnceWarning = "Koden vises kun én gang — giv den til gæsten, eller gem den udskrevne kvittering.",
            Done = "Færdig", IssuedToast = "Klippekort solgt",
            IssueError = "Klippekortet blev ikke udstedt — ingen penge er trukket",
            IssueErrorCharged = "Kortet blev belastet, men klippekortet blev ikke udstedt — udsted det i »Klippekort« til denne pris, eller refundér betalingen",
            CouponTitle = "Klippekort", CouponHint = "Vis denne kode i kassen ved besøget.", CouponExpires = "Gyldigt til",
        },
        ["de"] = new PosMembershipSaleTexts
        {
            MenuAction = "Abo verkaufen", Title = "Abo-Verkauf", PlanLabel = "Paket",
            NoPlans = "Keine Pakete zum Verkauf", NoPlansHint = "Legen Sie in „Abos“ ein Besuchs- oder Guthabenpaket an. Laufende Abonnements werden online mit gespeicherter Karte verkauft.",
            PlansLoadError = "Pakete konnten nicht geladen werden", Loading = "Wird geladen…",
            Visits = "{n} Besuche", Balance = "Guthaben {amount}", Validity = "Gültig {n} Tage",
            PriceLabel = "Verkaufspreis", DiscountNote = "Rabatt {pct} % auf den Paketpreis {amount}",
            GuestLabel = "Gast", PhonePlaceholder = "Telefon",
            GuestRequired = "Name oder Telefonnummer des Gastes angeben", TenderLabel = "Zahlung",
            PayCash = "Bar", PayCard = "Karte", PaySplit = "Bar + Karte",
            SplitCashLabel = "Barteil", SplitCardRest = "Per Karte: {amount}",
            SplitInvalid = "Der Barteil muss größer als null und kleiner als der Preis sein",
            LiabilityHint = "Ein Abo ist kein Umsatz: Es ist eine Anzahlung, bis der Gast die Besuche nutzt.",
            Confirm = "Für {amount} verkaufen", Saving = "Wird gespeichert…", Cancel = "Abbrechen",
            ReceiptLine = "Abo", Issued = "Abo ausgestellt", CodeLabel = "Abo-Code",
            CodeOnceWarning = "Der Code wird nur einmal angezeigt — geben Sie ihn dem Gast oder bewahren Sie den gedruckten Beleg auf.",
            Done = "Fertig", IssuedToast = "Abo verkauft",
            IssueError = "Abo wurde nicht ausgestellt — es wurde kein Geld eingezogen",
            IssueErrorCharged = "Die Karte wurde belastet, das Abo aber nicht ausgestellt — stellen Sie es in „Abos“ zu diesem Preis aus oder erstatten Sie die Zahlung",
            CouponTitle = "Abo", CouponHint = "Zeigen Sie diesen Code bei Ihrem Besuch an der Kasse.", CouponExpires = "Gültig bis",
        },
        ["el"] = new PosMembershipSaleTexts
        {
            MenuAction = "Πώληση κάρτας επισκέψεων", Title = "Πώληση κάρτας επισκέψεων", PlanLabel = "Πακέτο",
            NoPlans = "Δεν υπάρχουν πακέτα προς πώληση", NoPlansHint = "Δημιουργήστε πακέτο επισκέψεων ή υπολοίπου στις «Κάρτες επισκέψεων». Οι συνδρομές πωλούνται online με αποθηκευμένη κάρτα.",
            PlansLoadError = "Δεν ήταν δυνατή η φόρτωση των πακέτων", Loading = "Φόρτωση…",
            Visits = "{n} επισκέψεις", Balance = "Υπόλοιπο {amount}", Validity = "Ισχύει {n} ημέρες",
            PriceLabel = "Τιμή πώλησης", DiscountNote = "Έκπτωση {pct}% στην τιμή του πακέτου {amount}",
            GuestLabel = "Επισκέπτης", NamePlaceholder = "Όνομα", PhonePlaceholder = "Τηλέφωνο",
            GuestRequired = "Εισαγάγετε το όνομα ή το τηλέφωνο του επισκέπτη", TenderLabel = "Πληρωμή",
            PayCash = "Μετρητά", PayCard = "Κάρτα", PaySplit = "Μετρητά + κάρτα", SplitCashLabel = "Μέρος σε μετρητά",
            SplitCardRest = "Με κάρτα: {amount}",
            SplitInvalid = "Το μέρος σε μετρητά πρέπει να είναι μεγαλύτερο από το μηδέν και μικρότερο από την τιμή",
            LiabilityHint = "Η κάρτα επισκέψεων δεν είναι έσοδο: είναι προκαταβολή μέχρι ο επισκέπτης να χρησιμοποιήσει τις επισκέψεις.",
            Confirm = "Πώληση για {amount}", Saving = "Αποθήκευση…", Cancel = "Ακύρωση",
            ReceiptLine = "Κάρτα επισκέψεων", Issued = "Η κάρτα επισκέψεων εκδόθηκε",
            CodeLabel = "Κωδικός κάρτας επισκέψεων",
            CodeOnceWarning = "Ο κωδικός εμφανίζεται μόνο μία φορά — δώστε τον στον επισκέπτη ή κρατήστε την εκτυπωμένη απόδειξη.",
            Done = "Έτοιμο", IssuedToast = "Η κάρτα επισκέψεων πουλήθηκε",
            IssueError = "Η κάρτα επισκέψεων δεν εκδόθηκε — δεν χρεώθηκαν χρήματα",
            IssueErrorCharged = "Η κάρτα χρεώθηκε, αλλά η κάρτα επισκέψεων δεν εκδόθηκε — εκδώστε την στις «Κάρτες επισκέψεων» με αυτή την τιμή ή επιστρέψτε την πληρωμή",
            CouponTitle = "Κάρτα επισκέψεων", CouponHint = "Δείξτε αυτόν τον κωδικό στο ταμείο κατά την επίσκεψη.", CouponExpires = "Ισχύει έως",
        },
        ["es"] = new PosMembershipSaleTexts
        {
            MenuAction = "Vender un abono", Title = "Venta de abono", PlanLabel = "Paquete",
            NoPlans = "No hay paquetes a la venta", NoPlansHint = "Cree un paquete de visitas o de saldo en «Abonos». Las suscripciones se venden en línea con tarjeta guardada.",
            PlansLoadError = "No se pudieron cargar los paquetes", Loading = "Cargando…",
            Visits = "{n} visitas", Balance = "Saldo {amount}", Validity = "Vigencia: {n} días",
            PriceLabel = "Precio de venta", DiscountNote = "Descuento del {pct}% sobre el precio del paquete {amount}",
            GuestLabel = "Cliente", NamePlaceholder = "Nombre", PhonePlaceholder = "Teléfono",
            GuestRequired = "Indique el nombre o el teléfono del cliente", TenderLabel = "Pago",
            PayCash = "Efectivo", PayCard = "Tarjeta", PaySplit = "Efectivo + tarjeta",
            SplitCashLabel = "Parte en efectivo", SplitCardRest = "Con tarjeta: {amount}",
            SplitInvalid = "La parte en efectivo debe ser mayor que cero y menor que el precio",
            LiabilityHint = "Un abono no es ingreso: es un anticipo hasta que el cliente use las visitas.",
            Confirm = "Vender por {amount}", Saving = "Guardando…", Cancel = "Cancelar",
            ReceiptLine = "Abono", Issued = "Abono emitido", CodeLabel = "Código del abono",
            CodeOnceWarning = "El código se muestra una sola vez — entréguelo al cliente o conserve el recibo impreso.",
            Done = "Listo", IssuedToast = "Abono vendido",
            IssueError = "El abono no se emitió — no se cobró dinero",
            IssueErrorCharged = "Se cobró la tarjeta, pero el abono no se emitió — emítalo en «Abonos» a este precio o devuelva el pago",
            CouponTitle = "Abono", CouponHint = "Muestre este código en caja durante su visita.", CouponExpires = "Válido hasta",
        },
        ["fa"] = new PosMembershipSaleTexts
        {
            MenuAction = "فروش عضویت", Title = "فروش عضویت", PlanLabel = "بسته",
            NoPlans = "بسته‌ای برای فروش نیست", NoPlansHint = "در «عضویت‌ها» بسته‌ی بازدید یا اعتبار بسازید. اشتراک‌ها به‌صورت آنلاین با کارت ذخیره‌شده فروخته می‌شوند.",
            PlansLoadError = "بسته‌ها بارگذاری نشدند", Loading = "در حال بارگذاری…",
            Visits = "{n} بازدید", Balance = "اعتبار {amount}", Validity = "اعتبار {n} روز",
            PriceLabel = "قیمت فروش", DiscountNote = "{pct}٪ تخفیف از قیمت بسته {amount}",
            GuestLabel = "مهمان", NamePlaceholder = "نام", PhonePlaceholder = "تلفن",
            GuestRequired = "نام یا تلفن مهمان را وارد کنید", TenderLabel = "پرداخت", PayCash = "نقدی",
            PayCard = "کارت", PaySplit = "نقد + کارت", SplitCashLabel = "بخش نقدی",
            SplitCardRest = "با کارت: {amount}",
            SplitInvalid = "بخش نقدی باید بیشتر از صفر و کمتر از قیمت باشد",
            LiabilityHint = "عضویت درآمد نیست: تا زمانی که مهمان بازدیدها را استفاده نکرده، پیش‌پرداخت است.",
            Confirm = "فروش به قیمت {amount}", Saving = "در حال ذخیره…", Cancel = "لغو",
            ReceiptLine = "عضویت", Issued = "عضویت صادر شد", CodeLabel = "کد عضویت",
            CodeOnceWarning = "کد فقط یک بار نمایش داده می‌شود — آن را به مهمان بدهید یا رسید چاپ‌شده را نگه دارید.",
            Done = "انجام شد", IssuedToast = "عضویت فروخته شد",
            IssueError = "عضویت صادر نشد — پولی دریافت نشد",
            IssueErrorCharged = "از کارت کسر شد اما عضویت صادر نشد — آن را در «عضویت‌ها» با همین قیمت صادر کنید یا پرداخت را برگردانید",
            CouponTitle = "عضویت", CouponHint = "هنگام بازدید این کد را در صندوق نشان دهید.", CouponExpires = "معتبر تا",
        },
        ["fi"] = new PosMembershipSaleTexts
        {
            MenuAction = "Myy sarjalippu", Title = "Sarjalipun myynti", PlanLabel = "Paketti",
            NoPlans = "Ei myytäviä paketteja", NoPlansHint = "Luo käynti- tai saldopaketti kohdassa ”Sarjaliput”. Tilaukset myydään verkossa tallennetulla kortilla.",
            PlansLoadError = "Paketteja ei voitu ladata", Loading = "Ladataan…",
            Visits = "{n} käyntiä", Balance = "Saldo {amount}", Validity = "Voimassa {n} pv",
            PriceLabel = "Myyntihinta", DiscountNote = "Alennus {pct} % paketin hinnasta {amount}",
            GuestLabel = "Vieras", NamePlaceholder = "Nimi", PhonePlaceholder = "Puhelin",
            GuestRequired = "Anna vieraan nimi tai puhelinnumero", TenderLabel = "Maksu",
            PayCash = "Käteinen", PayCard = "Kortti", PaySplit = "Käteinen + kortti",
            SplitCashLabel = "Käteisosuus", SplitCardRest = "Kortilla: {amount}",
            SplitInvalid = "Käteisosuuden on oltava suurempi kuin nolla ja pienempi kuin hinta",
            LiabilityHint = "Sarjalippu ei ole tuloa: se on ennakkomaksu, kunnes vieras on käyttänyt käynnit.",
            Confirm = "Myy hintaan {amount}", Saving = "Tallennetaan…", Cancel = "Peruuta",
            ReceiptLine = "Sarjalippu", Issued = "Sarjalippu myönnetty", CodeLabel = "Sarjalipun koodi",
            CodeOnceWarning = "Koodi näytetään vain kerran — anna se vieraalle tai säilytä tulostettu kuitti.",
            Done = "Valmis", IssuedToast = "Sarjalippu myyty",
            IssueError = "Sarjalippua ei myönnetty — rahaa ei veloitettu",
            IssueErrorCharged = "Kortilta veloitettiin, mutta sarjalippua ei myönnetty — myönnä se kohdassa ”Sarjaliput” tähän hintaan tai palauta maksu",
            CouponTitle = "Sarjalippu", CouponHint = "Näytä tämä koodi kassalla käynnin yhteydessä.", CouponExpires = "Voimassa asti",
        },
        ["fr"] = new PosMembershipSaleTexts
        {
            MenuAction = "Vendre une carte prépayée", Title = "Vente d’une carte prépayée", PlanLabel = "Forfait",
            NoPlans = "Aucun forfait à vendre", NoPlansHint = "Créez un forfait de visites ou de solde dans « Cartes prépayées ». Les abonnements se vendent en ligne avec une carte enregistrée.",
            PlansLoadError = "Impossible de charger les forfaits", Loading = "Chargement…",
            Visits = "{n} visites", Balance = "Solde {amount}", Validity = "Valable {n} jours",
            PriceLabel = "Prix de vente", DiscountNote = "Remise de {pct} % sur le prix du forfait {amount}",
            GuestLabel = "Client", NamePlaceholder = "Nom", PhonePlaceholder = "Téléphone",
            GuestRequired = "Indiquez le nom ou le téléphone du client", TenderLabel = "Paiement",
            PayCash = "Espèces", PayCard = "Carte", PaySplit = "Espèces + carte",
            SplitCashLabel = "Part en espèces", SplitCardRest = "Par carte : {amount}",
            SplitInvalid = "La part en espèces doit être supérieure à zéro et inférieure au prix",
            LiabilityHint = "Une carte prépayée n’est pas un revenu : c’est un acompte tant que le client n’a pas utilisé les visites.",
            Confirm = "Vendre pour {amount}", Saving = "Enregistrement…", Cancel = "Annuler",
            ReceiptLine = "Carte prépayée", Issued = "Carte prépayée émise", CodeLabel = "Code de la carte",
            CodeOnceWarning = "Le code n’est affiché qu’une seule fois — remettez-le au client ou conservez le ticket imprimé.",
            Done = "Terminé", IssuedToast = "Carte prépayée vendue",
            IssueError = "La carte n’a pas été émise — aucun argent n’a été prélevé",
            IssueErrorCharged = "La carte bancaire a été débitée, mais la carte prépayée n’a pas été émise — émettez-la dans « Cartes prépayées » à ce prix ou remboursez le paiement",
            CouponTitle = "Carte prépayée", CouponHint = "Présentez ce code en caisse lors de votre visite.", CouponExpires = "Valable jusqu’au",
        },
        ["he"] = new PosMembershipSaleTexts
        {
            MenuAction = "מכירת כרטיסייה", Title = "מכירת כרטיסייה", PlanLabel = "חבילה",
            NoPlans = "אין חבילות למכירה", NoPlansHint = "צרו חבילת ביקורים או יתרה ב„כרטיסיות“. מנויים נמכרים אונליין עם כרטיס שמור.",
            PlansLoadError = "לא ניתן לטעון את החבילות", Loading = "טוען…",
            Visits = "{n} ביקורים", Balance = "יתרה {amount}", Validity = "בתוקף {n} ימים",
            PriceLabel = "מחיר מכירה", DiscountNote = "הנחה של {pct}% ממחיר החבילה {amount}",
            GuestLabel = "אורח", NamePlaceholder = "שם", PhonePlaceholder = "טלפון",
            GuestRequired = "הזינו את שם האורח או הטלפון שלו", TenderLabel = "תשלום", PayCash = "מזומן",
            PayCard = "כרטיס", PaySplit = "מזומן + כרטיס", SplitCashLabel = "חלק במזומן",
            SplitCardRest = "בכרטיס: {amount}",
            SplitInvalid = "החלק במזומן חייב להיות גדול מאפס וקטן מהמחיר",
            LiabilityHint = "כרטיסייה אינה הכנסה: זהו מקדמה עד שהאורח ינצל את הביקורים.",
            Confirm = "מכירה ב-{amount}", Saving = "שומר…", Cancel = "ביטול", ReceiptLine = "כרטיסייה",
            Issued = "הכרטיסייה הונפקה", CodeLabel = "קוד הכרטיסייה",
            CodeOnceWarning = "הקוד מוצג פעם אחת בלבד — מסרו אותו לאורח או שמרו את הקבלה המודפסת.",
            Done = "בוצע", IssuedToast = "הכרטיסייה נמכרה",
            IssueError = "הכרטיסייה לא הונפקה — לא נגבה כסף",
            IssueErrorCharged = "הכרטיס חויב, אך הכרטיסייה לא הונפקה — הנפיקו אותה ב„כרטיסיות“ במחיר הזה או החזירו את התשלום",
            CouponTitle = "כרטיסייה", CouponHint = "בביקור, הציגו את הקוד הזה בקופה.", CouponExpires = "בתוקף עד",
        },
        ["hi"] = new PosMembershipSaleTexts
        {
            MenuAction = "सदस्यता बेचें", Title = "सदस्यता की बिक्री", PlanLabel = "पैकेज",
            NoPlans = "बिक्री के लिए कोई पैकेज नहीं", NoPlansHint = "“सदस्यता” में विज़िट या बैलेंस पैकेज बनाएँ। सब्सक्रिप्शन ऑनलाइन, सहेजे गए कार्ड से बिकते हैं।",
            PlansLoadError = "पैकेज लोड नहीं हो सके", Loading = "लोड हो रहा है…",
            Visits = "{n} विज़िट", Balance = "बैलेंस {amount}", Validity = "{n} दिन वैध",
            PriceLabel = "बिक्री मूल्य", DiscountNote = "पैकेज मूल्य {amount} पर {pct}% छूट",
            GuestLabel = "मेहमान", NamePlaceholder = "नाम", PhonePlaceholder = "फ़ोन",
            GuestRequired = "मेहमान का नाम या फ़ोन दर्ज करें", TenderLabel = "भुगतान", PayCash = "नकद",
            PayCard = "कार्ड", PaySplit = "नकद + कार्ड", SplitCashLabel = "नकद हिस्सा",
            SplitCardRest = "कार्ड से: {amount}",
            SplitInvalid = "नकद हिस्सा शून्य से अधिक और मूल्य से कम होना चाहिए",
            LiabilityHint = "सदस्यता आय नहीं है: यह अग्रिम है, जब तक मेहमान विज़िट इस्तेमाल नहीं कर लेता।",
            Confirm = "{amount} में बेचें", Saving = "सहेजा जा रहा है…", Cancel = "रद्द करें",
            ReceiptLine = "सदस्यता", Issued = "सदस्यता जारी की गई", CodeLabel = "सदस्यता कोड",
            CodeOnceWarning = "कोड सिर्फ़ एक बार दिखता है — इसे मेहमान को दें या छपी हुई रसीद रख लें।",
            Done = "हो गया", IssuedToast = "सदस्यता बेची गई",
            IssueError = "सदस्यता जारी नहीं हुई — पैसे नहीं लिए गए",
            IssueErrorCharged = "कार्ड से पैसे कट गए, पर सदस्यता जारी नहीं हुई — इसे “सदस्यता” में इसी मूल्य पर जारी करें या भुगतान वापस करें",
            CouponTitle = "सदस्यता", CouponHint = "विज़िट पर यह कोड काउंटर पर दिखाएँ।", CouponExpires = "तक वैध",
        },
        ["hr"] = new PosMembershipSaleTexts
        {
            MenuAction = "Prodaj abonman", Title = "Prodaja abonmana", PlanLabel = "Paket",
            NoPlans = "Nema paketa za prodaju", NoPlansHint = "Izradite paket posjeta ili stanja u „Abonmanima“. Pretplate se prodaju online sa spremljenom karticom.",
            PlansLoadError = "Paketi se nisu mogli učitati", Loading = "Učitavanje…",
            Visits = "{n} posjeta", Balance = "Stanje {amount}", Validity = "Vrijedi {n} dana",
            PriceLabel = "Prodajna cijena", DiscountNote = "Popust {pct}% na cijenu paketa {amount}",
            GuestLabel = "Gost", NamePlaceholder = "Ime", PhonePlaceholder = "Telefon",
            GuestRequired = "Unesite ime ili telefon gosta", TenderLabel = "Plaćanje", PayCash = "Gotovina",
            PayCard = "Kartica", PaySplit = "Gotovina + kartica", SplitCashLabel = "Gotovinski dio",
            SplitCardRest = "Karticom: {amount}",
            SplitInvalid = "Gotovinski dio mora biti veći od nule i manji od cijene",
            LiabilityHint = "Abonman nije prihod: to je predujam dok gost ne iskoristi posjete.",
            Confirm = "Prodaj za {amount}", Saving = "Spremanje…", Cancel = "Odustani",
            ReceiptLine = "Abonman", Issued = "Abonman izdan", CodeLabel = "Kod abonmana",
            CodeOnceWarning = "Kod se prikazuje samo jednom — predajte ga gostu ili sačuvajte ispisani račun.",
            Done = "Gotovo", IssuedToast = "Abonman prodan",
            IssueError = "Abonman nije izdan — novac nije naplaćen",
            IssueErrorCharged = "Kartica je terećena, ali abonman nije izdan — izdajte ga u „Abonmanima“ po ovoj cijeni ili vratite uplatu",
            CouponTitle = "Abonman", CouponHint = "Pokažite ovaj kod na blagajni prilikom posjeta.", CouponExpires = "Vrijedi do",
        },
        ["hu"] = new PosMembershipSaleTexts
        {
            MenuAction = "Bérlet értékesítése", Title = "Bérlet értékesítése", PlanLabel = "Csomag",
            NoPlans = "Nincs eladható csomag", NoPlansHint = "Hozzon létre látogatás- vagy egyenlegcsomagot a „Bérletek” részben. Az előfizetéseket online, mentett kártyával árusítjuk.",
            PlansLoadError = "A csomagokat nem sikerült betölteni", Loading = "Betöltés…",
            Visits = "{n} látogatás", Balance = "Egyenleg {amount}", Validity = "Érvényes {n} napig",
            PriceLabel = "Eladási ár", DiscountNote = "{pct}% kedvezmény a csomag árából: {amount}",
            GuestLabel = "Vendég", NamePlaceholder = "Név", PhonePlaceholder = "Telefon",
            GuestRequired = "Adja meg a vendég nevét vagy telefonszámát", TenderLabel = "Fizetés",
            PayCash = "Készpénz", PayCard = "Kártya", PaySplit = "Készpénz + kártya",
            SplitCashLabel = "Készpénzes rész", SplitCardRest = "Kártyával: {amount}",
            SplitInvalid = "A készpénzes résznek nullánál nagyobbnak és az árnál kisebbnek kell lennie",
            LiabilityHint = "A bérlet nem bevétel: előleg, amíg a vendég fel nem használja a látogatásokat.",
            Confirm = "Eladás {amount} áron", Saving = "Mentés…", Cancel = "Mégse", ReceiptLine = "Bérlet",
            Issued = "Bérlet kiállítva", CodeLabel = "Bérletkód",
            CodeOnceWarning = "A kód csak egyszer jelenik meg — adja át a vendégnek, vagy őrizze meg a kinyomtatott nyugtát.",
            Done = "Kész", IssuedToast = "Bérlet eladva",
            IssueError = "A bérlet nem lett kiállítva — pénz nem lett levonva",
            IssueErrorCharged = "A kártyát megterheltük, de a bérlet nem lett kiállítva — állítsa ki a „Bérletek” részben ezen az áron, vagy térítse vissza a fizetést",
            CouponTitle = "Bérlet", CouponHint = "Látogatáskor mutassa meg ezt a kódot a pénztárnál.", CouponExpires = "Érvényes eddig",
        },
        ["hy"] = new PosMembershipSaleTexts
        {
            MenuAction = "Վաճառել աբոնեմենտ", Title = "Աբոնեմենտի վաճառք", PlanLabel = "Փաթեթ",
            NoPlans = "Վաճառքի փաթեթներ չկան", NoPlansHint = "Ստեղծեք այցերի կամ մնացորդի փաթեթ «Աբոնեմենտներ» բաժնում։ Բաժանորդագրությունները վաճառվում են առցանց՝ պահված քարտով։",
            PlansLoadError = "Չհաջողվեց բեռնել փաթեթները", Loading = "Բեռնվում է…",
            Visits = "{n} այց", Balance = "Մնացորդ {amount}", Validity = "Գործում է {n} օր",
            PriceLabel = "Վաճառքի գին", DiscountNote = "{pct}% զեղչ փաթեթի գնից {amount}",
            GuestLabel = "Հյուր", NamePlaceholder = "Անուն", PhonePlaceholder = "Հեռախոս",
            GuestRequired = "Նշեք հյուրի անունը կամ հեռախոսը", TenderLabel = "Վճարում", PayCash = "Կանխիկ",
            PayCard = "Քարտ", PaySplit = "Կանխիկ + քարտ", SplitCashLabel = "Կանխիկ մաս",
            SplitCardRest = "Քարտով: {amount}",
            SplitInvalid = "Կանխիկ մասը պետք է լինի զրոյից մեծ և գնից փոքր",
            LiabilityHint = "Աբոնեմենտը եկամուտ չէ. դա կանխավճար է, մինչև հյուրը օգտագործի այցերը։",
            Confirm = "Վաճառել {amount}-ով", Saving = "Պահպանվում է…", Cancel = "Չեղարկել",
            ReceiptLine = "Աբոնեմենտ", Issued = "Աբոնեմենտը թողարկվեց", CodeLabel = "Աբոնեմենտի կոդ",
            CodeOnceWarning = "Կոդը ցուցադրվում է միայն մեկ անգամ — տվեք այն հյուրին կամ պահպանեք տպված չեկը։",
            Done = "Պատրաստ է", IssuedToast = "Աբոնեմենտը վաճառվեց",
            IssueError = "Աբոնեմենտը չթողարկվեց — գումար չի գանձվել",
            IssueErrorCharged = "Քարտից գումար գանձվեց, բայց աբոնեմենտը չթողարկվեց — թողարկեք այն «Աբոնեմենտներ» բաժնում այս գնով կամ վերադարձրեք վճարումը",
            CouponTitle = "Աբոնեմենտ", CouponHint = "Այցի ժամանակ ցույց տվեք այս կոդը դրամարկղում։", CouponExpires = "Գործում է մինչև",
        },
        ["id"] = new PosMembershipSaleTexts
        {
            MenuAction = "Jual keanggotaan", Title = "Penjualan keanggotaan", PlanLabel = "Paket",
            NoPlans = "Tidak ada paket untuk dijual", NoPlansHint = "Buat paket kunjungan atau saldo di “Keanggotaan”. Langganan dijual secara daring dengan kartu tersimpan.",
            PlansLoadError = "Paket gagal dimuat", Loading = "Memuat…",
            Visits = "{n} kunjungan", Balance = "Saldo {amount}", Validity = "Berlaku {n} hari",
            PriceLabel = "Harga jual", DiscountNote = "Diskon {pct}% dari harga paket {amount}",
            GuestLabel = "Tamu", NamePlaceholder = "Nama", PhonePlaceholder = "Telepon",
            GuestRequired = "Isi nama atau telepon tamu", TenderLabel = "Pembayaran", PayCash = "Tunai",
            PayCard = "Kartu", PaySplit = "Tunai + kartu", SplitCashLabel = "Bagian tunai",
            SplitCardRest = "Dengan kartu: {amount}",
            SplitInvalid = "Bagian tunai harus lebih dari nol dan kurang dari harga",
            LiabilityHint = "Keanggotaan bukan pendapatan: ini uang muka selama tamu belum memakai kunjungan.",
            Confirm = "Jual seharga {amount}", Saving = "Menyimpan…", Cancel = "Batal",
            ReceiptLine = "Keanggotaan", Issued = "Keanggotaan diterbitkan", CodeLabel = "Kode keanggotaan",
            CodeOnceWarning = "Kode hanya ditampilkan sekali — berikan kepada tamu atau simpan struk cetaknya.",
            Done = "Selesai", IssuedToast = "Keanggotaan terjual",
            IssueError = "Keanggotaan tidak diterbitkan — uang tidak diambil",
            IssueErrorCharged = "Kartu sudah ditagih, tetapi keanggotaan tidak diterbitkan — terbitkan di “Keanggotaan” dengan harga ini atau kembalikan pembayaran",
            CouponTitle = "Keanggotaan", CouponHint = "Tunjukkan kode ini di kasir saat berkunjung.", CouponExpires = "Berlaku hingga",
        },
        ["it"] = new PosMembershipSaleTexts
        {
            MenuAction = "Vendere una tessera", Title = "Vendita di una tessera", PlanLabel = "Pacchetto",
            NoPlans = "Nessun pacchetto in vendita", NoPlansHint = "Crei un pacchetto di visite o di saldo in «Tessere». Gli abbonamenti si vendono online con carta salvata.",
            PlansLoadError = "Impossibile caricare i pacchetti", Loading = "Caricamento…",
            Visits = "{n} visite", Balance = "Saldo {amount}", Validity = "Validità {n} giorni",
            PriceLabel = "Prezzo di vendita", DiscountNote = "Sconto del {pct}% sul prezzo del pacchetto {amount}",
            GuestLabel = "Ospite", NamePlaceholder = "Nome", PhonePlaceholder = "Telefono",
            GuestRequired = "Indichi il nome o il telefono dell’ospite", TenderLabel = "Pagamento",
            PayCash = "Contanti", PayCard = "Carta", PaySplit = "Contanti + carta",
            SplitCashLabel = "Quota in contanti", SplitCardRest = "Con carta: {amount}",
            SplitInvalid = "La quota in contanti deve essere maggiore di zero e minore del prezzo",
            LiabilityHint = "La tessera non è un ricavo: è un anticipo finché l’ospite non usa le visite.",
            Confirm = "Vendere a {amount}", Saving = "Salvataggio…", Cancel = "Annulla",
            ReceiptLine = "Tessera", Issued = "Tessera emessa", CodeLabel = "Codice della tessera",
            CodeOnceWarning = "Il codice viene mostrato una sola volta — lo consegni all’ospite o conservi lo scontrino stampato.",
            Done = "Fatto", IssuedToast = "Tessera venduta",
            IssueError = "La tessera non è stata emessa — nessun importo è stato addebitato",
            IssueErrorCharged = "La carta è stata addebitata, ma la tessera non è stata emessa — la emetta in «Tessere» a questo prezzo o rimborsi il pagamento",
            CouponTitle = "Tessera", CouponHint = "Mostri questo codice in cassa durante la visita.", CouponExpires = "Valida fino al",
        },
        ["ja"] = new PosMembershipSaleTexts
        {
            MenuAction = "メンバーシップを販売", Title = "メンバーシップの販売", PlanLabel = "パッケージ",
            NoPlans = "販売できるパッケージがありません", NoPlansHint = "「メンバーシップ」で来店回数または残高のパッケージを作成してください。サブスクリプションは保存済みカードでオンライン販売されます。",
            PlansLoadError = "パッケージを読み込めませんでした", Loading = "読み込み中…",
            Visits = "{n}回", Balance = "残高 {amount}", Validity = "有効期間{n}日",
            PriceLabel = "販売価格", DiscountNote = "パッケージ価格 {amount} から{pct}%割引",
            GuestLabel = "ゲスト", NamePlaceholder = "名前", PhonePlaceholder = "電話",
            GuestRequired = "ゲストの名前または電話番号を入力してください", TenderLabel = "支払い",
            PayCash = "現金", PayCard = "カード", PaySplit = "現金 + カード", SplitCashLabel = "現金分",
            SplitCardRest = "カード：{amount}", SplitInvalid = "現金分は0より大きく、価格より小さくしてください",
            LiabilityHint = "メンバーシップは売上ではなく、ゲストが利用するまでの前受金です。",
            Confirm = "{amount}で販売", Saving = "保存中…", Cancel = "キャンセル", ReceiptLine = "メンバーシップ",
            Issued = "メンバーシップを発行しました", CodeLabel = "メンバーシップコード",
            CodeOnceWarning = "コードは一度だけ表示されます——ゲストに渡すか、印刷したレシートを保管してください。",
            Done = "完了", IssuedToast = "メンバーシップを販売しました",
            IssueError = "メンバーシップは未発行です——代金は受け取っていません",
            IssueErrorCharged = "カードは決済済みですが、メンバーシップは未発行です——「メンバーシップ」でこの価格で発行するか、返金してください",
            CouponTitle = "メンバーシップ", CouponHint = "ご来店時にこのコードをレジでご提示ください。", CouponExpires = "有効期限",
        },
        ["ka"] = new PosMembershipSaleTexts
        {
            MenuAction = "აბონემენტის გაყიდვა", Title = "აბონემენტის გაყიდვა", PlanLabel = "პაკეტი",
            NoPlans = "გასაყიდი პაკეტები არ არის", NoPlansHint = "შექმენით ვიზიტების ან ბალანსის პაკეტი „აბონემენტებში“. გამოწერა იყიდება ონლაინ, შენახული ბარათით.",
            PlansLoadError = "პაკეტების ჩატვირთვა ვერ მოხერხდა", Loading = "იტვირთება…",
            Visits = "{n} ვიზიტი", Balance = "ბალანსი {amount}", Validity = "ვადა {n} დღე",
            PriceLabel = "გაყიდვის ფასი", DiscountNote = "ფასდაკლება {pct}% პაკეტის ფასიდან {amount}",
            GuestLabel = "სტუმარი", NamePlaceholder = "სახელი", PhonePlaceholder = "ტელეფონი",
            GuestRequired = "მიუთითეთ სტუმრის სახელი ან ტელეფონი", TenderLabel = "გადახდა",
            PayCash = "ნაღდი", PayCard = "ბარათი", PaySplit = "ნაღდი + ბარათი",
            SplitCashLabel = "ნაღდით", SplitCardRest = "ბარათით: {amount}",
            SplitInvalid = "ნაღდი ნაწილი უნდა იყოს ნულზე მეტი და ფასზე ნაკლები",
            LiabilityHint = "აბონემენტი შემოსავალი არ არის: ეს ავანსია, სანამ სტუმარი ვიზიტებს არ გამოიყენებს.",
            Confirm = "გაყიდვა {amount}", Saving = "ინახება…", Cancel = "გაუქმება",
            ReceiptLine = "აბონემენტი", Issued = "აბონემენტი გაცემულია", CodeLabel = "აბონემენტის კოდი",
            CodeOnceWarning = "კოდი მხოლოდ ერთხელ ჩანს — გადაეცით სტუმარს ან შეინახეთ დაბეჭდილი ჩეკი.",
            Done = "მზადაა", IssuedToast = "აბონემენტი გაიყიდა",
            IssueError = "აბონემენტი არ გაიცა — თანხა არ აგვიღია",
            IssueErrorCharged = "ბარათიდან თანხა ჩამოიჭრა, მაგრამ აბონემენტი არ გაიცა — გასცეთ „აბონემენტებში“ ამავე ფასად ან დააბრუნეთ გადახდა",
            CouponTitle = "აბონემენტი", CouponHint = "ვიზიტისას აჩვენეთ ეს კოდი სალაროში.", CouponExpires = "მოქმედებს",
        },
        ["kk"] = new PosMembershipSaleTexts
        {
            MenuAction = "Абонемент сату", Title = "Абонемент сату", PlanLabel = "Пакет",
            NoPlans = "Сатуға пакеттер жоқ", NoPlansHint = "«Абонементтер» бөлімінде визит немесе баланс пакетін жасаңыз. Жазылым онлайн сақталған картамен сатылады.",
            PlansLoadError = "Пакеттерді жүктеу мүмкін болмады", Loading = "Жүктелуде…",
            Visits = "{n} визит", Balance = "Баланс {amount}", Validity = "Мерзімі {n} күн",
            PriceLabel = "Сату бағасы", DiscountNote = "Пакет бағасынан {pct}% жеңілдік {amount}",
            GuestLabel = "Қонақ", NamePlaceholder = "Аты", PhonePlaceholder = "Телефон",
            GuestRequired = "Қонақтың атын немесе телефонын көрсетіңіз", TenderLabel = "Төлем",
            PayCash = "Қолма-қол", PayCard = "Карта", PaySplit = "Қолма-қол + карта",
            SplitCashLabel = "Қолма-қол бөлігі", SplitCardRest = "Картамен: {amount}",
            SplitInvalid = "Қолма-қол бөлігі нөлден көп және бағадан аз болуы керек",
            LiabilityHint = "Абонемент — түсім емес: қонақ визиттерді пайдаланғанша ол аванс.",
            Confirm = "{amount} үшін сату", Saving = "Сақталуда…", Cancel = "Бас тарту",
            ReceiptLine = "Абонемент", Issued = "Абонемент шығарылды", CodeLabel = "Абонемент коды",
            CodeOnceWarning = "Код бір рет көрсетіледі — оны қонаққа беріңіз немесе басылған чекті сақтаңыз.",
            Done = "Дайын", IssuedToast = "Абонемент сатылды",
            IssueError = "Абонемент шығарылмады — ақша алынбады",
            IssueErrorCharged = "Картадан ақша алынды, бірақ абонемент шығарылмады — оны «Абонементтер» бөлімінде осы бағамен шығарыңыз немесе төлемді қайтарыңыз",
            CouponTitle = "Абонемент", CouponHint = "Келген кезде бұл кодты кассада көрсетіңіз.", CouponExpires = "Жарамды:",
        },
        ["ko"] = new PosMembershipSaleTexts
        {
            MenuAction = "멤버십 판매", Title = "멤버십 판매", PlanLabel = "패키지",
            NoPlans = "판매할 패키지가 없습니다", NoPlansHint = "“멤버십”에서 방문 횟수 또는 잔액 패키지를 만드세요. 구독은 저장된 카드로 온라인에서 판매됩니다.",
            PlansLoadError = "패키지를 불러오지 못했습니다", Loading = "불러오는 중…",
            Visits = "{n}회 방문", Balance = "잔액 {amount}", Validity = "유효기간 {n}일",
            PriceLabel = "판매가", DiscountNote = "패키지 가격 {amount}에서 {pct}% 할인",
            GuestLabel = "손님", NamePlaceholder = "이름", PhonePlaceholder = "전화",
            GuestRequired = "손님의 이름 또는 전화번호를 입력하세요", TenderLabel = "결제",
            PayCash = "현금", PayCard = "카드", PaySplit = "현금 + 카드", SplitCashLabel = "현금 부분",
            SplitCardRest = "카드: {amount}",
            SplitInvalid = "현금 부분은 0보다 크고 가격보다 작아야 합니다",
            LiabilityHint = "멤버십은 매출이 아닙니다: 손님이 방문을 모두 사용할 때까지는 선수금입니다.",
            Confirm = "{amount}에 판매", Saving = "저장 중…", Cancel = "취소", ReceiptLine = "멤버십",
            Issued = "멤버십 발급됨", CodeLabel = "멤버십 코드",
            CodeOnceWarning = "코드는 한 번만 표시됩니다 — 손님에게 전달하거나 인쇄된 영수증을 보관하세요.",
            Done = "완료", IssuedToast = "멤버십 판매됨",
            IssueError = "멤버십이 발급되지 않았습니다 — 결제되지 않았습니다",
            IssueErrorCharged = "카드는 결제되었지만 멤버십이 발급되지 않았습니다 — “멤버십”에서 이 가격으로 발급하거나 결제를 환불하세요",
            CouponTitle = "멤버십", CouponHint = "방문 시 계산대에서 이 코드를 보여 주세요.", CouponExpires = "유효기간",
        },
        ["lt"] = new PosMembershipSaleTexts
        {
            MenuAction = "Parduoti abonementą", Title = "Abonemento pardavimas", PlanLabel = "Paketas",
            NoPlans = "Nėra paketų pardavimui", NoPlansHint = "Sukurkite apsilankymų ar likučio paketą skiltyje „Abonementai“. Prenumeratos parduodamos internetu su išsaugota kortele.",
            PlansLoadError = "Nepavyko įkelti paketų", Loading = "Įkeliama…",
            Visits = "Apsilankymų: {n}", Balance = "Likutis {amount}", Validity = "Galioja {n} d.",
            PriceLabel = "Pardavimo kaina", DiscountNote = "{pct}% nuolaida nuo paketo kainos {amount}",
            GuestLabel = "Svečias", NamePlaceholder = "Vardas", PhonePlaceholder = "Telefonas",
            GuestRequired = "Įveskite svečio vardą arba telefoną", TenderLabel = "Apmokėjimas",
            PayCash = "Grynieji", PayCard = "Kortelė", PaySplit = "Grynieji + kortelė",
            SplitCashLabel = "Grynųjų dalis", SplitCardRest = "Kortele: {amount}",
            SplitInvalid = "Grynųjų dalis turi būti didesnė už nulį ir mažesnė už kainą",
            LiabilityHint = "Abonementas nėra pajamos: tai avansas, kol svečias nepanaudos apsilankymų.",
            Confirm = "Parduoti už {amount}", Saving = "Saugoma…", Cancel = "Atšaukti",
            ReceiptLine = "Abonementas", Issued = "Abonementas išduotas", CodeLabel = "Abonemento kodas",
            CodeOnceWarning = "Kodas rodomas tik vieną kartą — perduokite jį svečiui arba išsaugokite atspausdintą čekį.",
            Done = "Atlikta", IssuedToast = "Abonementas parduotas",
            IssueError = "Abonementas neišduotas — pinigai nenuskaičiuoti",
            IssueErrorCharged = "Kortelė apmokestinta, bet abonementas neišduotas — išduokite jį skiltyje „Abonementai“ už šią kainą arba grąžinkite mokėjimą",
            CouponTitle = "Abonementas", CouponHint = "Apsilankymo metu parodykite šį kodą kasoje.", CouponExpires = "Galioja iki",
        },
        ["mk"] = new PosMembershipSaleTexts
        {
            MenuAction = "Продади абонмент", Title = "Продажба на абонмент", PlanLabel = "Пакет",
            NoPlans = "Нема пакети за продажба", NoPlansHint = "Создајте пакет посети или салдо во „Абонменти“. Претплатите се продаваат онлајн со зачувана картичка.",
            PlansLoadError = "Пакетите не можеа да се вчитаат", Loading = "Се вчитува…",
            Visits = "{n} посети", Balance = "Салдо {amount}", Validity = "Важи {n} дена",
            PriceLabel = "Продажна цена", DiscountNote = "Попуст {pct}% од цената на пакетот {amount}",
            GuestLabel = "Гостин", NamePlaceholder = "Име", PhonePlaceholder = "Телефон",
            GuestRequired = "Внесете го името или телефонот на гостинот", TenderLabel = "Плаќање",
            PayCash = "Готовина", PayCard = "Картичка", PaySplit = "Готовина + картичка",
            SplitCashLabel = "Готовински дел", SplitCardRest = "Со картичка: {amount}",
            SplitInvalid = "Готовинскиот дел мора да биде поголем од нула и помал од цената",
            LiabilityHint = "Абонментот не е приход: тоа е аванс додека гостинот не ги искористи посетите.",
            Confirm = "Продади за {amount}", Saving = "Се зачувува…", Cancel = "Откажи",
            ReceiptLine = "Абонмент", Issued = "Абонментот е издаден", CodeLabel = "Код на абонментот",
            CodeOnceWarning = "Кодот се прикажува само еднаш — предадете му го на гостинот или зачувајте ја испечатената сметка.",
            Done = "Готово", IssuedToast = "Абонментот е продаден",
            IssueError = "Абонментот не е издаден — парите не се наплатени",
            IssueErrorCharged = "Картичката е задолжена, но абонментот не е издаден — издајте го во „Абонменти“ по оваа цена или вратете ја уплатата",
            CouponTitle = "Абонмент", CouponHint = "Покажете го овој код на каса при посетата.", CouponExpires = "Важи до",
        },
        ["ms"] = new PosMembershipSaleTexts
        {
            MenuAction = "Jual keahlian", Title = "Jualan keahlian", PlanLabel = "Pakej",
            NoPlans = "Tiada pakej untuk dijual", NoPlansHint = "Cipta pakej lawatan atau baki dalam “Keahlian”. Langganan dijual dalam talian dengan kad yang disimpan.",
            PlansLoadError = "Pakej tidak dapat dimuatkan", Loading = "Memuatkan…",
            Visits = "{n} lawatan", Balance = "Baki {amount}", Validity = "Sah {n} hari",
            PriceLabel = "Harga jualan", DiscountNote = "Diskaun {pct}% daripada harga pakej {amount}",
            GuestLabel = "Tetamu", NamePlaceholder = "Nama", PhonePlaceholder = "Telefon",
            GuestRequired = "Masukkan nama atau telefon tetamu", TenderLabel = "Bayaran", PayCash = "Tunai",
            PayCard = "Kad", PaySplit = "Tunai + kad", SplitCashLabel = "Bahagian tunai",
            SplitCardRest = "Dengan kad: {amount}",
            SplitInvalid = "Bahagian tunai mesti lebih daripada sifar dan kurang daripada harga",
            LiabilityHint = "Keahlian bukan hasil: ia deposit pendahuluan sehingga tetamu menggunakan lawatan.",
            Confirm = "Jual dengan harga {amount}", Saving = "Menyimpan…", Cancel = "Batal",
            ReceiptLine = "Keahlian", Issued = "Keahlian dikeluarkan", CodeLabel = "Kod keahlian",
            CodeOnceWarning = "Kod hanya dipaparkan sekali — serahkan kepada tetamu atau simpan resit yang dicetak.",
            Done = "Selesai", IssuedToast = "Keahlian dijual",
            IssueError = "Keahlian tidak dikeluarkan — wang tidak diambil",
            IssueErrorCharged = "Kad telah dicaj, tetapi keahlian tidak dikeluarkan — keluarkan dalam “Keahlian” pada harga ini atau pulangkan bayaran",
            CouponTitle = "Keahlian", CouponHint = "Tunjukkan kod ini di kaunter semasa lawatan.", CouponExpires = "Sah sehingga",
        },
        ["mt"] = new PosMembershipSaleTexts
        {
            MenuAction = "Biegħ abbonament", Title = "Bejgħ ta’ abbonament", PlanLabel = "Pakkett",
            NoPlans = "L-ebda pakkett għall-bejgħ", NoPlansHint = "Oħloq pakkett ta’ żjarat jew bilanċ f’“Abbonamenti”. Is-sottoskrizzjonijiet jinbiegħu online b’karta salvata.",
            PlansLoadError = "Ma setgħux jitgħabbew il-pakketti", Loading = "Qed jitgħabba…",
            Visits = "{n} żjarat", Balance = "Bilanċ {amount}", Validity = "Validu għal {n} jiem",
            PriceLabel = "Prezz tal-bejgħ", DiscountNote = "Skont ta’ {pct}% mill-prezz tal-pakkett {amount}",
            GuestLabel = "Mistieden", NamePlaceholder = "Isem", PhonePlaceholder = "Telefon",
            GuestRequired = "Daħħal l-isem jew it-telefon tal-mistieden", TenderLabel = "Ħlas",
            PayCash = "Flus kontanti", PayCard = "Karta", PaySplit = "Flus kontanti + karta",
            SplitCashLabel = "Parti kontanti", SplitCardRest = "B’karta: {amount}",
            SplitInvalid = "Il-parti kontanti trid tkun akbar minn żero u inqas mill-prezz",
            LiabilityHint = "Abbonament mhuwiex dħul: huwa ħlas bil-quddiem sakemm il-mistieden juża ż-żjarat.",
            Confirm = "Biegħ għal {amount}", Saving = "Qed jiġi ssejvjat…", Cancel = "Ikkanċella",
            ReceiptLine = "Abbonament", Issued = "Abbonament maħruġ", CodeLabel = "Kodiċi tal-abbonament",
            CodeOnceWarning = "Il-kodiċi jintwera darba biss — agħtih lill-mistieden jew żomm l-irċevuta stampata.",
            Done = "Lest", IssuedToast = "Abbonament mibjugħ",
            IssueError = "L-abbonament ma nħariġx — ma ttieħdux flus",
            IssueErrorCharged = "Il-karta ġiet iddebitata, imma l-abbonament ma nħariġx — oħrġu f’“Abbonamenti” b’dan il-prezz jew irrifondi l-ħlas",
            CouponTitle = "Abbonament", CouponHint = "Uri dan il-kodiċi fil-kaxxa waqt iż-żjara.", CouponExpires = "Validu sa",
        },
        ["nl"] = new PosMembershipSaleTexts
        {
            MenuAction = "Strippenkaart verkopen", Title = "Verkoop van strippenkaart", PlanLabel = "Pakket",
            NoPlans = "Geen pakketten om te verkopen", NoPlansHint = "Maak een bezoek- of tegoedpakket aan in „Strippenkaarten”. Abonnementen worden online verkocht met een opgeslagen kaart.",
            PlansLoadError = "Pakketten konden niet worden geladen", Loading = "Laden…",
            Visits = "{n} bezoeken", Balance = "Saldo {amount}", Validity = "{n} dagen geldig",
            PriceLabel = "Verkoopprijs", DiscountNote = "Korting {pct}% op de pakketprijs {amount}",
            GuestLabel = "Gast", NamePlaceholder = "Naam", PhonePlaceholder = "Telefoon",
            GuestRequired = "Vul de naam of het telefoonnummer van de gast in", TenderLabel = "Betaling",
            PayCash = "Contant", PayCard = "Kaart", PaySplit = "Contant + kaart",
            SplitCashLabel = "Contant deel", SplitCardRest = "Met kaart: {amount}",
            SplitInvalid = "Het contante deel moet groter zijn dan nul en kleiner dan de prijs",
            LiabilityHint = "Een strippenkaart is geen omzet: het is een voorschot totdat de gast de bezoeken gebruikt.",
            Confirm = "Verkopen voor {amount}", Saving = "Opslaan…", Cancel = "Annuleren",
            ReceiptLine = "Strippenkaart", Issued = "Strippenkaart uitgegeven", CodeLabel = "Code van de strippenkaart",
            CodeOnceWarning = "De code wordt maar één keer getoond — geef hem aan de gast of bewaar de afgedrukte bon.",
            Done = "Klaar", IssuedToast = "Strippenkaart verkocht",
            IssueError = "Strippenkaart is niet uitgegeven — er is geen geld afgeschreven",
            IssueErrorCharged = "De kaart is belast, maar de strippenkaart is niet uitgegeven — geef hem uit in „Strippenkaarten” voor deze prijs of betaal terug",
            CouponTitle = "Strippenkaart", CouponHint = "Toon deze code bij de kassa tijdens uw bezoek.", CouponExpires = "Geldig tot",
        },
        ["no"] = new PosMembershipSaleTexts
        {
            MenuAction = "Selg klippekort", Title = "Salg av klippekort", PlanLabel = "Pakke",
            NoPlans = "Ingen pakker å selge", NoPlansHint = "Opprett en besøks- eller saldopakke i «Klippekort». Abonnementer selges på nett med lagret kort.",
            PlansLoadError = "Kunne ikke laste pakkene", Loading = "Laster…",
            Visits = "{n} besøk", Balance = "Saldo {amount}", Validity = "Gyldig {n} dager",
            PriceLabel = "Salgspris", DiscountNote = "Rabatt {pct} % av pakkeprisen {amount}",
            GuestLabel = "Gjest", NamePlaceholder = "Navn", PhonePlaceholder = "Telefon",
            GuestRequired = "Oppgi gjestens navn eller telefon", TenderLabel = "Betaling",
            PayCash = "Kontant", PayCard = "Kort", PaySplit = "Kontant + kort",
            SplitCashLabel = "Kontantandel", SplitCardRest = "Med kort: {amount}",
            SplitInvalid = "Kontantandelen må være større enn null og mindre enn prisen",
            LiabilityHint = "Et klippekort er ikke inntekt: det er et forskudd til gjesten har brukt besøkene.",
            Confirm = "Selg for {amount}", Saving = "Lagrer…", Cancel = "Avbryt", ReceiptLine = "Klippekort",
            Issued = "Klippekort utstedt", CodeLabel = "Klippekortkode",
            CodeOnceWarning = "Koden vises bare én gang — gi den til gjesten eller ta vare på den utskrevne kvitteringen.",
            Done = "Ferdig", IssuedToast = "Klippekort solgt",
            IssueError = "Klippekortet ble ikke utstedt — ingen penger er trukket",
            IssueErrorCharged = "Kortet ble belastet, men klippekortet ble ikke utstedt — utsted det i «Klippekort» til denne prisen eller refunder betalingen",
            CouponTitle = "Klippekort", CouponHint = "Vis denne koden i kassen ved besøket.", CouponExpires = "Gyldig til",
        },
        ["pl"] = new PosMembershipSaleTexts
        {
            MenuAction = "Sprzedaj karnet", Title = "Sprzedaż karnetu", PlanLabel = "Pakiet",
            NoPlans = "Brak pakietów do sprzedaży", NoPlansHint = "Utwórz pakiet wizyt lub salda w „Karnetach”. Subskrypcje sprzedawane są online z zapisaną kartą.",
            PlansLoadError = "Nie udało się wczytać pakietów", Loading = "Ładowanie…",
            Visits = "Wizyt: {n}", Balance = "Saldo {amount}", Validity = "Ważny {n} dni",
            PriceLabel = "Cena sprzedaży", DiscountNote = "Rabat {pct}% od ceny pakietu {amount}",
            GuestLabel = "Gość", NamePlaceholder = "Imię", PhonePlaceholder = "Telefon",
            GuestRequired = "Podaj imię lub telefon gościa", TenderLabel = "Płatność",
            PayCash = "Gotówka", PayCard = "Karta", PaySplit = "Gotówka + karta",
            SplitCashLabel = "Część gotówkowa", SplitCardRest = "Kartą: {amount}",
            SplitInvalid = "Część gotówkowa musi być większa od zera i mniejsza od ceny",
            LiabilityHint = "Karnet to nie przychód: to zaliczka, dopóki gość nie wykorzysta wizyt.",
            Confirm = "Sprzedaj za {amount}", Saving = "Zapisywanie…", Cancel = "Anuluj", ReceiptLine = "Karnet",
            Issued = "Karnet wydany", CodeLabel = "Kod karnetu",
            CodeOnceWarning = "Kod jest pokazywany tylko raz — przekaż go gościowi lub zachowaj wydrukowany paragon.",
            Done = "Gotowe", IssuedToast = "Karnet sprzedany",
            IssueError = "Karnet nie został wydany — pieniądze nie zostały pobrane",
            IssueErrorCharged = "Karta została obciążona, ale karnet nie został wydany — wydaj go w „Karnetach” za tę cenę lub zwróć płatność",
            CouponTitle = "Karnet", CouponHint = "Pokaż ten kod przy kasie podczas wizyty.", CouponExpires = "Ważny do",
        },
        ["pt"] = new PosMembershipSaleTexts
        {
            MenuAction = "Vender um passe", Title = "Venda de passe", PlanLabel = "Pacote",
            NoPlans = "Nenhum pacote à venda", NoPlansHint = "Crie um pacote de visitas ou de saldo em «Passes». As assinaturas são vendidas on-line com cartão salvo.",
            PlansLoadError = "Não foi possível carregar os pacotes", Loading = "Carregando…",
            Visits = "{n} visitas", Balance = "Saldo {amount}", Validity = "Validade: {n} dias",
            PriceLabel = "Preço de venda", DiscountNote = "Desconto de {pct}% sobre o preço do pacote {amount}",
            GuestLabel = "Cliente", NamePlaceholder = "Nome", PhonePlaceholder = "Telefone",
            GuestRequired = "Informe o nome ou o telefone do cliente", TenderLabel = "Pagamento",
            PayCash = "Dinheiro", PayCard = "Cartão", PaySplit = "Dinheiro + cartão",
            SplitCashLabel = "Parte em dinheiro", SplitCardRest = "No cartão: {amount}",
            SplitInvalid = "A parte em dinheiro deve ser maior que zero e menor que o preço",
            LiabilityHint = "O passe não é receita: é um adiantamento até o cliente usar as visitas.",
            Confirm = "Vender por {amount}", Saving = "Salvando…", Cancel = "Cancelar", ReceiptLine = "Passe",
            Issued = "Passe emitido", CodeLabel = "Código do passe",
            CodeOnceWarning = "O código é mostrado uma só vez — entregue-o ao cliente ou guarde o recibo impresso.",
            Done = "Concluído", IssuedToast = "Passe vendido",
            IssueError = "O passe não foi emitido — o dinheiro não foi cobrado",
            IssueErrorCharged = "O cartão foi cobrado, mas o passe não foi emitido — emita-o em «Passes» por este preço ou estorne o pagamento",
            CouponTitle = "Passe", CouponHint = "Mostre este código no caixa durante a visita.", CouponExpires = "Válido até",
        },
        ["ro"] = new PosMembershipSaleTexts
        {
            MenuAction = "Vinde un abonament", Title = "Vânzare abonament", PlanLabel = "Pachet",
            NoPlans = "Niciun pachet de vândut", NoPlansHint = "Creați un pachet de vizite sau de sold în „Abonamente”. Abonamentele recurente se vând online, cu card salvat.",
            PlansLoadError = "Nu s-au putut încărca pachetele", Loading = "Se încarcă…",
            Visits = "{n} vizite", Balance = "Sold {amount}", Validity = "Valabil {n} zile",
            PriceLabel = "Preț de vânzare", DiscountNote = "Reducere {pct}% din prețul pachetului {amount}",
            GuestLabel = "Oaspete", NamePlaceholder = "Nume", PhonePlaceholder = "Telefon",
            GuestRequired = "Introduceți numele sau telefonul clientului", TenderLabel = "Plată",
            PayCash = "Numerar", PaySplit = "Numerar + card", SplitCashLabel = "Partea în numerar",
            SplitCardRest = "Cu cardul: {amount}",
            SplitInvalid = "Partea în numerar trebuie să fie mai mare decât zero și mai mică decât prețul",
            LiabilityHint = "Abonamentul nu este venit: este un avans până când clientul folosește vizitele.",
            Confirm = "Vinde cu {amount}", Saving = "Se salvează…", Cancel = "Anulează", ReceiptLine = "Abonament",
            Issued = "Abonament emis", CodeLabel = "Codul abonamentului",
            CodeOnceWarning = "Codul se afișează o singură dată — dați-l clientului sau păstrați bonul tipărit.",
            Done = "Gata", IssuedToast = "Abonament vândut",
            IssueError = "Abonamentul nu a fost emis — banii nu au fost încasați",
            IssueErrorCharged = "Cardul a fost debitat, dar abonamentul nu a fost emis — emiteți-l în „Abonamente” la acest preț sau returnați plata",
            CouponTitle = "Abonament", CouponHint = "Arătați acest cod la casă în timpul vizitei.", CouponExpires = "Valabil până la",
        },
        ["ru"] = new PosMembershipSaleTexts
        {
            MenuAction = "Продать абонемент", Title = "Продажа абонемента", PlanLabel = "Пакет",
            NoPlans = "Нет пакетов для продажи", NoPlansHint = "Заведите пакет визитов или баланса в «Абонементах». Подписка продаётся онлайн с сохранённой картой.",
            PlansLoadError = "Не удалось загрузить пакеты", Loading = "Загрузка…",
            Visits = "{n} визитов", Balance = "Баланс {amount}", Validity = "Срок {n} дн.",
            PriceLabel = "Цена продажи", DiscountNote = "Скидка {pct}% от цены пакета {amount}",
            GuestLabel = "Гость", NamePlaceholder = "Имя", PhonePlaceholder = "Телефон",
            GuestRequired = "Укажите имя или телефон гостя", TenderLabel = "Оплата", PayCash = "Наличные",
            PayCard = "Карта", PaySplit = "Наличные + карта", SplitCashLabel = "Наличными",
            SplitCardRest = "Картой: {amount}",
            SplitInvalid = "Наличная часть должна быть больше нуля и меньше цены",
            LiabilityHint = "Абонемент — не выручка: это аванс, пока гость не использовал визиты.",
            Confirm = "Продать за {amount}", Saving = "Сохраняем…", Cancel = "Отмена",
            ReceiptLine = "Абонемент", Issued = "Абонемент выпущен", CodeLabel = "Код абонемента",
            CodeOnceWarning = "Код показывается один раз — передайте его гостю или сохраните напечатанный чек.",
            Done = "Готово", IssuedToast = "Абонемент продан",
            IssueError = "Абонемент не выпущен — деньги не взяты",
            IssueErrorCharged = "Карта списана, а абонемент не выпущен — выпустите его в «Абонементах» по этой цене или верните оплату",
            CouponTitle = "Абонемент", CouponHint = "Покажите этот код на кассе при визите.", CouponExpires = "Действует до",
        },
        ["sq"] = new PosMembershipSaleTexts
        {
            MenuAction = "Shit një anëtarësim", Title = "Shitja e anëtarësimit", PlanLabel = "Pako",
            NoPlans = "Nuk ka pako për shitje", NoPlansHint = "Krijoni një pako vizitash ose bilanci te «Anëtarësime». Abonimet shiten online me kartë të ruajtur.",
            PlansLoadError = "Pakot nuk u ngarkuan", Loading = "Duke u ngarkuar…",
            Visits = "{n} vizita", Balance = "Bilanci {amount}", Validity = "Vlefshme {n} ditë",
            PriceLabel = "Çmimi i shitjes", DiscountNote = "Zbritje {pct}% nga çmimi i pakos {amount}",
            GuestLabel = "Mysafir", NamePlaceholder = "Emri", PhonePlaceholder = "Telefoni",
            GuestRequired = "Shkruani emrin ose telefonin e mysafirit", TenderLabel = "Pagesa",
            PayCash = "Para në dorë", PayCard = "Kartë", PaySplit = "Para në dorë + kartë",
            SplitCashLabel = "Pjesa me para në dorë", SplitCardRest = "Me kartë: {amount}",
            SplitInvalid = "Pjesa me para në dorë duhet të jetë mbi zero dhe nën çmim",
            LiabilityHint = "Anëtarësimi nuk është të ardhura: është paradhënie derisa mysafiri t’i përdorë vizitat.",
            Confirm = "Shit për {amount}", Saving = "Duke ruajtur…", Cancel = "Anulo",
            ReceiptLine = "Anëtarësim", Issued = "Anëtarësimi u lëshua", CodeLabel = "Kodi i anëtarësimit",
            CodeOnceWarning = "Kodi shfaqet vetëm një herë — jepani mysafirit ose ruani faturën e printuar.",
            Done = "U krye", IssuedToast = "Anëtarësimi u shit",
            IssueError = "Anëtarësimi nuk u lëshua — nuk u mor asnjë pagesë",
            IssueErrorCharged = "Karta u debitua, por anëtarësimi nuk u lëshua — lëshojeni te «Anëtarësime» me këtë çmim ose ktheni pagesën",
            CouponTitle = "Anëtarësim", CouponHint = "Tregojeni këtë kod në arkë gjatë vizitës.", CouponExpires = "Vlefshme deri më",
        },
        ["sr"] = new PosMembershipSaleTexts
        {
            MenuAction = "Продај чланску карту", Title = "Продаја чланске карте", PlanLabel = "Пакет",
            NoPlans = "Нема пакета за продају", NoPlansHint = "Направите пакет посета или стања у „Чланским картама“. Претплате се продају онлајн са сачуваном картицом.",
            PlansLoadError = "Пакети нису могли да се учитају", Loading = "Учитавање…",
            Visits = "{n} посета", Balance = "Стање {amount}", Validity = "Важи {n} дана",
            PriceLabel = "Продајна цена", DiscountNote = "Попуст {pct}% на цену пакета {amount}",
            GuestLabel = "Гост", NamePlaceholder = "Име", PhonePlaceholder = "Телефон",
            GuestRequired = "Унесите име или телефон госта", TenderLabel = "Плаћање", PayCash = "Готовина",
            PayCard = "Картица", PaySplit = "Готовина + картица", SplitCashLabel = "Готовински део",
            SplitCardRest = "Картицом: {amount}",
            SplitInvalid = "Готовински део мора бити већи од нуле и мањи од цене",
            LiabilityHint = "Чланска карта није приход: то је аванс док гост не искористи посете.",
            Confirm = "Продај за {amount}", Saving = "Чување…", Cancel = "Откажи",
            ReceiptLine = "Чланска карта", Issued = "Чланска карта издата", CodeLabel = "Код чланске карте",
            CodeOnceWarning = "Код се приказује само једном — предајте га госту или сачувајте одштампани рачун.",
            Done = "Готово", IssuedToast = "Чланска карта продата",
            IssueError = "Чланска карта није издата — новац није наплаћен",
            IssueErrorCharged = "Картица је задужена, али чланска карта није издата — издајте је у „Чланским картама“ по овој цени или вратите уплату",
            CouponTitle = "Чланска карта", CouponHint = "Покажите овај код на каси приликом посете.", CouponExpires = "Важи до",
        },
        ["sv"] = new PosMembershipSaleTexts
        {
            MenuAction = "Sälj klippkort", Title = "Försäljning av klippkort", PlanLabel = "Paket",
            NoPlans = "Inga paket att sälja", NoPlansHint = "Skapa ett besöks- eller saldopaket i ”Klippkort”. Prenumerationer säljs online med sparat kort.",
            PlansLoadError = "Det gick inte att ladda paketen", Loading = "Laddar…",
            Visits = "{n} besök", Balance = "Saldo {amount}", Validity = "Giltigt {n} dagar",
            PriceLabel = "Försäljningspris", DiscountNote = "Rabatt {pct} % på paketpriset {amount}",
            GuestLabel = "Gäst", NamePlaceholder = "Namn", PhonePlaceholder = "Telefon",
            GuestRequired = "Ange gästens namn eller telefon", TenderLabel = "Betalning",
            PayCash = "Kontant", PayCard = "Kort", PaySplit = "Kontant + kort",
            SplitCashLabel = "Kontant del", SplitCardRest = "Med kort: {amount}",
            SplitInvalid = "Den kontanta delen måste vara större än noll och mindre än priset",
            LiabilityHint = "Ett klippkort är ingen intäkt: det är en förskottsbetalning tills gästen har använt besöken.",
            Confirm = "Sälj för {amount}", Saving = "Sparar…", Cancel = "Avbryt", ReceiptLine = "Klippkort",
            Issued = "Klippkort utfärdat", CodeLabel = "Klippkortskod",
            CodeOnceWarning = "Koden visas bara en gång — ge den till gästen eller spara det utskrivna kvittot.",
            Done = "Klart", IssuedToast = "Klippkort sålt",
            IssueError = "Klippkortet utfärdades inte — inga pengar drogs",
            IssueErrorCharged = "Kortet debiterades, men klippkortet utfärdades inte — utfärda det i ”Klippkort” till detta pris eller återbetala betalningen",
            CouponTitle = "Klippkort", CouponHint = "Visa den här koden i kassan vid besöket.", CouponExpires = "Giltigt till",
        },
        ["th"] = new PosMembershipSaleTexts
        {
            MenuAction = "ขายบัตรสมาชิก", Title = "การขายบัตรสมาชิก", PlanLabel = "แพ็กเกจ",
            NoPlans = "ไม่มีแพ็กเกจให้ขาย", NoPlansHint = "สร้างแพ็กเกจจำนวนครั้งหรือยอดคงเหลือใน “บัตรสมาชิก” การสมัครใช้งานแบบรายคาบขายออนไลน์ด้วยบัตรที่บันทึกไว้",
            PlansLoadError = "โหลดแพ็กเกจไม่สำเร็จ", Loading = "กำลังโหลด…",
            Visits = "{n} ครั้ง", Balance = "ยอดคงเหลือ {amount}", Validity = "ใช้ได้ {n} วัน",
            PriceLabel = "ราคาขาย", DiscountNote = "ส่วนลด {pct}% จากราคาแพ็กเกจ {amount}",
            GuestLabel = "แขก", NamePlaceholder = "ชื่อ", PhonePlaceholder = "โทรศัพท์",
            GuestRequired = "ระบุชื่อหรือเบอร์โทรของแขก", TenderLabel = "การชำระเงิน", PayCash = "เงินสด",
            PayCard = "บัตร", PaySplit = "เงินสด + บัตร", SplitCashLabel = "ส่วนที่เป็นเงินสด",
            SplitCardRest = "ด้วยบัตร: {amount}", SplitInvalid = "ส่วนเงินสดต้องมากกว่าศูนย์และน้อยกว่าราคา",
            LiabilityHint = "บัตรสมาชิกไม่ใช่รายได้: เป็นเงินรับล่วงหน้าจนกว่าแขกจะใช้ครบทุกครั้ง",
            Confirm = "ขายในราคา {amount}", Saving = "กำลังบันทึก…", Cancel = "ยกเลิก", ReceiptLine = "บัตรสมาชิก",
            Issued = "ออกบัตรสมาชิกแล้ว", CodeLabel = "รหัสบัตรสมาชิก",
            CodeOnceWarning = "รหัสแสดงเพียงครั้งเดียว — ส่งให้แขกหรือเก็บใบเสร็จที่พิมพ์ไว้",
            Done = "เสร็จแล้ว", IssuedToast = "ขายบัตรสมาชิกแล้ว",
            IssueError = "ยังไม่ได้ออกบัตรสมาชิก — ยังไม่ได้เก็บเงิน",
            IssueErrorCharged = "ตัดเงินจากบัตรแล้ว แต่ยังไม่ได้ออกบัตรสมาชิก — ออกบัตรสมาชิกใน “บัตรสมาชิก” ในราคานี้ หรือคืนเงิน",
            CouponTitle = "บัตรสมาชิก", CouponHint = "แสดงรหัสนี้ที่แคชเชียร์เมื่อมาใช้บริการ", CouponExpires = "ใช้ได้ถึง",
        },
        ["tr"] = new PosMembershipSaleTexts
        {
            MenuAction = "Üyelik kartı sat", Title = "Üyelik kartı satışı", PlanLabel = "Paket",
            NoPlans = "Satılacak paket yok", NoPlansHint = "“Üyelik kartları” bölümünde ziyaret veya bakiye paketi oluşturun. Abonelikler kayıtlı kartla çevrimiçi satılır.",
            PlansLoadError = "Paketler yüklenemedi", Loading = "Yükleniyor…",
            Visits = "{n} ziyaret", Balance = "Bakiye {amount}", Validity = "{n} gün geçerli",
            PriceLabel = "Satış fiyatı", DiscountNote = "Paket fiyatı {amount} üzerinden %{pct} indirim",
            GuestLabel = "Misafir", NamePlaceholder = "Ad", PhonePlaceholder = "Telefon",
            GuestRequired = "Misafirin adını veya telefonunu girin", TenderLabel = "Ödeme",
            PayCash = "Nakit", PayCard = "Kart", PaySplit = "Nakit + kart", SplitCashLabel = "Nakit kısım",
            SplitCardRest = "Kartla: {amount}",
            SplitInvalid = "Nakit kısım sıfırdan büyük ve fiyattan küçük olmalı",
            LiabilityHint = "Üyelik kartı gelir değildir: misafir ziyaretleri kullanana kadar avanstır.",
            Confirm = "{amount} karşılığında sat", Saving = "Kaydediliyor…", Cancel = "İptal",
            ReceiptLine = "Üyelik kartı", Issued = "Üyelik kartı düzenlendi", CodeLabel = "Üyelik kartı kodu",
            CodeOnceWarning = "Kod yalnızca bir kez gösterilir — misafire verin veya basılı fişi saklayın.",
            Done = "Tamamlandı", IssuedToast = "Üyelik kartı satıldı",
            IssueError = "Üyelik kartı düzenlenmedi — para alınmadı",
            IssueErrorCharged = "Karttan çekim yapıldı ama üyelik kartı düzenlenmedi — “Üyelik kartları” bölümünde bu fiyatla düzenleyin veya ödemeyi iade edin",
            CouponTitle = "Üyelik kartı", CouponHint = "Ziyaretinizde bu kodu kasada gösterin.", CouponExpires = "Geçerlilik sonu",
        },
        ["uk"] = new PosMembershipSaleTexts
        {
            MenuAction = "Продати абонемент", Title = "Продаж абонемента", PlanLabel = "Пакет",
            NoPlans = "Немає пакетів для продажу", NoPlansHint = "Створіть пакет візитів або балансу в «Абонементах». Підписка продається онлайн зі збереженою карткою.",
            PlansLoadError = "Не вдалося завантажити пакети", Loading = "Завантаження…",
            Visits = "{n} візитів", Balance = "Баланс {amount}", Validity = "Термін {n} дн.",
            PriceLabel = "Ціна продажу", DiscountNote = "Знижка {pct}% від ціни пакета {amount}",
            GuestLabel = "Гість", NamePlaceholder = "Ім’я", PhonePlaceholder = "Телефон",
            GuestRequired = "Вкажіть ім’я або телефон гостя", TenderLabel = "Оплата", PayCash = "Готівка",
            PayCard = "Картка", PaySplit = "Готівка + картка", SplitCashLabel = "Готівкою",
            SplitCardRest = "Карткою: {amount}",
            SplitInvalid = "Готівкова частина має бути більшою за нуль і меншою за ціну",
            LiabilityHint = "Абонемент — не виручка: це аванс, поки гість не використав візити.",
            Confirm = "Продати за {amount}", Saving = "Збереження…", Cancel = "Скасувати",
            ReceiptLine = "Абонемент", Issued = "Абонемент випущено", CodeLabel = "Код абонемента",
            CodeOnceWarning = "Код показується один раз — передайте його гостю або збережіть надрукований чек.",
            Done = "Готово", IssuedToast = "Абонемент продано",
            IssueError = "Абонемент не випущено — гроші не списано",
            IssueErrorCharged = "Картку списано, а абонемент не випущено — випустіть його в «Абонементах» за цією ціною або поверніть оплату",
            CouponTitle = "Абонемент", CouponHint = "Покажіть цей код на касі під час візиту.", CouponExpires = "Діє до",
        },
        ["ur"] = new PosMembershipSaleTexts
        {
            MenuAction = "رکنیت فروخت کریں", Title = "رکنیت کی فروخت", PlanLabel = "پیکیج",
            NoPlans = "فروخت کے لیے کوئی پیکیج نہیں", NoPlansHint = "«رکنیتیں» میں وزٹ یا بیلنس کا پیکیج بنائیں۔ سبسکرپشن آن لائن محفوظ کارڈ سے فروخت ہوتی ہے۔",
            PlansLoadError = "پیکیج لوڈ نہیں ہو سکے", Loading = "لوڈ ہو رہا ہے…",
            Visits = "{n} وزٹ", Balance = "بیلنس {amount}", Validity = "{n} دن کے لیے درست",
            PriceLabel = "فروخت کی قیمت", DiscountNote = "پیکیج کی قیمت {amount} پر {pct}% رعایت",
            GuestLabel = "مہمان", NamePlaceholder = "نام", PhonePlaceholder = "فون",
            GuestRequired = "مہمان کا نام یا فون درج کریں", TenderLabel = "ادائیگی", PayCash = "نقد",
            PayCard = "کارڈ", PaySplit = "نقد + کارڈ", SplitCashLabel = "نقد حصہ",
            SplitCardRest = "کارڈ سے: {amount}",
            SplitInvalid = "نقد حصہ صفر سے زیادہ اور قیمت سے کم ہونا چاہیے",
            LiabilityHint = "رکنیت آمدنی نہیں ہے: جب تک مہمان وزٹ استعمال نہ کر لے، یہ پیشگی رقم ہے۔",
            Confirm = "{amount} میں فروخت کریں", Saving = "محفوظ ہو رہا ہے…", Cancel = "منسوخ کریں",
            ReceiptLine = "رکنیت", Issued = "رکنیت جاری ہو گئی", CodeLabel = "رکنیت کا کوڈ",
            CodeOnceWarning = "کوڈ صرف ایک بار دکھایا جاتا ہے — اسے مہمان کو دیں یا چھپی ہوئی رسید رکھ لیں۔",
            Done = "مکمل", IssuedToast = "رکنیت فروخت ہو گئی",
            IssueError = "رکنیت جاری نہیں ہوئی — رقم نہیں لی گئی",
            IssueErrorCharged = "کارڈ سے رقم کٹ گئی، مگر رکنیت جاری نہیں ہوئی — اسے «رکنیتیں» میں اسی قیمت پر جاری کریں یا ادائیگی واپس کریں",
            CouponTitle = "رکنیت", CouponHint = "وزٹ کے وقت یہ کوڈ کاؤنٹر پر دکھائیں۔", CouponExpires = "تک درست",
        },
        ["uz"] = new PosMembershipSaleTexts
        {
            MenuAction = "Abonement sotish", Title = "Abonement sotuvi", PlanLabel = "Paket",
            NoPlans = "Sotish uchun paket yo‘q", NoPlansHint = "“Abonementlar” bo‘limida tashriflar yoki balans paketini yarating. Obunalar onlayn, saqlangan karta bilan sotiladi.",
            PlansLoadError = "Paketlarni yuklab bo‘lmadi", Loading = "Yuklanmoqda…",
            Visits = "{n} tashrif", Balance = "Balans {amount}", Validity = "Muddati: {n} kun",
            PriceLabel = "Sotuv narxi", DiscountNote = "Paket narxidan {pct}% chegirma {amount}",
            GuestLabel = "Mehmon", NamePlaceholder = "Ism", PhonePlaceholder = "Telefon",
            GuestRequired = "Mehmonning ismi yoki telefonini kiriting", TenderLabel = "To‘lov",
            PayCash = "Naqd", PayCard = "Karta", PaySplit = "Naqd + karta", SplitCashLabel = "Naqd qism",
            SplitCardRest = "Karta bilan: {amount}",
            SplitInvalid = "Naqd qism noldan katta va narxdan kichik bo‘lishi kerak",
            LiabilityHint = "Abonement daromad emas: mehmon tashriflardan foydalanguncha u avans hisoblanadi.",
            Confirm = "{amount} ga sotish", Saving = "Saqlanmoqda…", Cancel = "Bekor qilish",
            ReceiptLine = "Abonement", Issued = "Abonement berildi", CodeLabel = "Abonement kodi",
            CodeOnceWarning = "Kod faqat bir marta ko‘rsatiladi — uni mehmonga bering yoki chop etilgan chekni saqlang.",
            Done = "Tayyor", IssuedToast = "Abonement sotildi",
            IssueError = "Abonement berilmadi — pul olinmadi",
            IssueErrorCharged = "Kartadan pul yechildi, lekin abonement berilmadi — uni “Abonementlar” bo‘limida shu narxda bering yoki to‘lovni qaytaring",
            CouponTitle = "Abonement", CouponHint = "Tashrif paytida bu kodni kassada ko‘rsating.", CouponExpires = "Amal qilish muddati:",
        },
        ["vi"] = new PosMembershipSaleTexts
        {
            MenuAction = "Bán thẻ thành viên", Title = "Bán thẻ thành viên", PlanLabel = "Gói",
            NoPlans = "Không có gói để bán", NoPlansHint = "Hãy tạo gói lượt ghé hoặc gói số dư trong “Thẻ thành viên”. Gói đăng ký được bán trực tuyến bằng thẻ đã lưu.",
            PlansLoadError = "Không tải được các gói", Loading = "Đang tải…",
            Visits = "{n} lượt ghé", Balance = "Số dư {amount}", Validity = "Hạn dùng {n} ngày",
            PriceLabel = "Giá bán", DiscountNote = "Giảm {pct}% so với giá gói {amount}",
            GuestLabel = "Khách", NamePlaceholder = "Tên", PhonePlaceholder = "Điện thoại",
            GuestRequired = "Nhập tên hoặc số điện thoại của khách", TenderLabel = "Thanh toán",
            PayCash = "Tiền mặt", PayCard = "Thẻ", PaySplit = "Tiền mặt + thẻ", SplitCashLabel = "Phần tiền mặt",
            SplitCardRest = "Bằng thẻ: {amount}",
            SplitInvalid = "Phần tiền mặt phải lớn hơn 0 và nhỏ hơn giá",
            LiabilityHint = "Thẻ thành viên không phải doanh thu: đây là khoản trả trước cho đến khi khách dùng hết lượt ghé.",
            Confirm = "Bán với giá {amount}", Saving = "Đang lưu…", Cancel = "Hủy", ReceiptLine = "Thẻ thành viên",
            Issued = "Đã phát hành thẻ thành viên", CodeLabel = "Mã thẻ thành viên",
            CodeOnceWarning = "Mã chỉ hiện một lần — hãy đưa cho khách hoặc giữ hóa đơn đã in.",
            Done = "Xong", IssuedToast = "Đã bán thẻ thành viên",
            IssueError = "Chưa phát hành thẻ thành viên — chưa thu tiền",
            IssueErrorCharged = "Đã trừ tiền thẻ nhưng chưa phát hành thẻ thành viên — hãy phát hành trong “Thẻ thành viên” với giá này hoặc hoàn tiền",
            CouponTitle = "Thẻ thành viên", CouponHint = "Xuất trình mã này tại quầy khi đến.", CouponExpires = "Có hiệu lực đến",
        },
        ["zh"] = new PosMembershipSaleTexts
        {
            MenuAction = "出售会员卡", Title = "出售会员卡", PlanLabel = "套餐",
            NoPlans = "没有可出售的套餐", NoPlansHint = "请在“会员卡”中创建次数或余额套餐。订阅通过已保存的银行卡在线销售。",
            PlansLoadError = "无法加载套餐", Loading = "加载中…",
            Visits = "{n}次到店", Balance = "余额 {amount}", Validity = "有效期{n}天",
            PriceLabel = "售价", DiscountNote = "套餐价 {amount} 优惠{pct}%",
            GuestLabel = "客人", NamePlaceholder = "姓名", PhonePlaceholder = "电话",
            GuestRequired = "请填写客人的姓名或电话", TenderLabel = "支付", PayCash = "现金",
            PayCard = "银行卡", PaySplit = "现金 + 银行卡", SplitCashLabel = "现金部分",
            SplitCardRest = "刷卡：{amount}", SplitInvalid = "现金部分必须大于零且小于价格",
            LiabilityHint = "会员卡不是收入：在客人用完次数之前，它属于预收款。",
            Confirm = "以{amount}出售", Saving = "保存中…", Cancel = "取消", ReceiptLine = "会员卡",
            Issued = "会员卡已发行", CodeLabel = "会员卡码",
            CodeOnceWarning = "此码仅显示一次——请交给客人，或保存打印的小票。",
            Done = "完成", IssuedToast = "会员卡已售出",
            IssueError = "会员卡未发行——未扣款",
            IssueErrorCharged = "银行卡已扣款，但会员卡未发行——请在“会员卡”中按此价格发行，或退款",
            CouponTitle = "会员卡", CouponHint = "到店时请在收银台出示此码。", CouponExpires = "有效期至",
        },
    };

    /// <summary>
    /// Turns any locale string into a text set and never returns null, because a code with no entry
    /// falls back to English. Only the language part counts, so regional variants share one entry:
    /// "pt-BR" and "pt-PT" both get the pt texts, and "zh-TW" gets the same texts as "zh-CN".
    /// </summary>
    public static PosMembershipSaleTexts ForLocale(string locale)
    {
        // Null becomes an empty string, surrounding spaces are removed, and letters are lowered
        // with invariant rules so the result does not depend on the current culture. Under Turkish
        // rules, for example, "ID" would lower to "ıd" and miss the id entry. The string is split
        // on '-' or '_' and the first piece is kept, so " ZH_Hans_CN " becomes "zh". Split always
        // returns at least one element, so [0] never goes out of range. Inputs such as "" or "-US"
        // leave an empty code that ends at English.
        var l = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
        // Maps alternative codes to the keys used in ByLocale: "nb" (Norwegian Bokmål) becomes
        // "no", and the older ISO 639 codes "iw" and "in" become "he" and "id". Without this step,
        // tags such as "nb-NO" or "iw-IL" would fall back to English even though a matching entry
        // exists. Every other code passes through unchanged, so this table only has to list
        // aliases, not every language.
        l = l switch { "nb" => "no", "iw" => "he", "in" => "id", _ => l };
        // TryGetValue looks up the reduced code without throwing on a missing key, and a miss
        // returns En. For example, "fr-CA" reduces to "fr" and returns the French set. "ga-IE"
        // reduces to "ga", which has no entry, so it returns the English set. The result is the
        // shared instance from the table, not a copy.
        return ByLocale.TryGetValue(l, out var t) ? t : En;
    }

    /// <summary>Replaces "{token}" in a template; unknown tokens stay.</summary>
    public static string Fill(string s, string name, string value)
        => s.Replace("{" + name + "}", value, StringComparison.Ordinal);
}
