using Garvora.UI.Localization;

namespace Garvora.Tsd.Strings;

/// <summary>
/// Кирпич переоценки и ревизии: сценарии «Цены» и «Ревизия».
/// </summary>
public static class PricingStrings
{
    /// <summary>Заголовок переоценки.</summary>
    public static string RepricingTitle => Table.Get(Keys.RepricingTitle);

    /// <summary>Заголовок ревизии.</summary>
    public static string AuditTitle => Table.Get(Keys.AuditTitle);

    /// <summary>Поле ввода кода.</summary>
    public static string CodeField => Table.Get(Keys.CodeField);

    /// <summary>Подскажка поля кода.</summary>
    public static string ScanHint => Table.Get(Keys.ScanHint);

    /// <summary>Найти по коду.</summary>
    public static string Find => Table.Get(Keys.Find);

    /// <summary>Переоценка не открылась.</summary>
    public static string EmptyRepricing => Table.Get(Keys.EmptyRepricing);

    /// <summary>Ревизия не открылась.</summary>
    public static string EmptyAudit => Table.Get(Keys.EmptyAudit);

    /// <summary>Текущая цена данной торговой точки: «Цена сейчас: 129,00».</summary>
    public static string CurrentPrice(object price) =>
        Table.Format(Keys.CurrentPrice, ("price", price));

    /// <summary>Цена не задана: «Цена не задана».</summary>
    public static string NoPrice => Table.Get(Keys.NoPrice);

    /// <summary>Есть переоценка по другому адресу: «Цена по другому адресу: 139,00».</summary>
    public static string OverrideNote(object price) =>
        Table.Format(Keys.OverrideNote, ("price", price));

    /// <summary>Поле новой цены.</summary>
    public static string NewPrice => Table.Get(Keys.NewPrice);

    /// <summary>Кнопка назначения цены.</summary>
    public static string SetPrice => Table.Get(Keys.SetPrice);

    /// <summary>Поле цены по ценнику.</summary>
    public static string ShelfPrice => Table.Get(Keys.ShelfPrice);

    /// <summary>Цена введена не числом.</summary>
    public static string PriceInvalid => Table.Get(Keys.PriceInvalid);

    /// <summary>Совпало.</summary>
    public static string Matches => Table.Get(Keys.Matches);

    /// <summary>Расходится.</summary>
    public static string Differs => Table.Get(Keys.Differs);

    /// <summary>Неизвестный код.</summary>
    public static string NotInCatalog(object code) =>
        Table.Format(Keys.NotInCatalog, ("code", code));

    /// <summary>Код не на товаре.</summary>
    public static string NotProduct => Table.Get(Keys.NotProduct);

    /// <summary>Код нескольких товаров: «Код относится к нескольким товарам: 011…, 012…».</summary>
    public static string SeveralProducts(object names) =>
        Table.Format(Keys.SeveralProducts, ("names", names));

    /// <summary>Строки экрана: «Строк прайса: 4» и тому подобное.</summary>
    public static string ItemsCount(object n) =>
        Table.Format(Keys.ItemsCount, ("n", n));

    /// <summary>Запись переоценки: «Было 100,00 → 129,00».</summary>
    public static string Change(object from, object to) =>
        Table.Format(Keys.Change, ("from", from), ("to", to));

    /// <summary>Цена по ценнику не указана.</summary>
    public static string NoChange => Table.Get(Keys.NoChange);

    /// <summary>Убрать из списка.</summary>
    public static string Remove => Table.Get(Keys.Remove);

    /// <summary>Задача в очереди ещё не ушла: «не отправлено».</summary>
    public static string Pending => Table.Get(Keys.Pending);

    /// <summary>Сервер отклонил задачу: «отказ: {причина}».</summary>
    public static string Rejected(object reason) =>
        Table.Format(Keys.Rejected, ("reason", reason));

    /// <summary>Галочка «Этикетки сразу».</summary>
    public static string PrintOnApply => Table.Get(Keys.PrintOnApply);

    /// <summary>Кнопка применения.</summary>
    public static string Apply => Table.Get(Keys.Apply);

    /// <summary>Подтверждение переоценки.</summary>
    public static string Applied(object n) =>
        Table.Format(Keys.Applied, ("n", n));

    /// <summary>Проверки пройдены, сервер пока недоступен — задачу поставили в очередь.</summary>
    public static string SavedOffline => Table.Get(Keys.SavedOffline);

    /// <summary>Не удалось отправить: причина.</summary>
    public static string PostFailed(object reason) =>
        Table.Format(Keys.PostFailed, ("reason", reason));

    /// <summary>Право не выдано в профиле сотрудника.</summary>
    public static string NoRight => Table.Get(Keys.NoRight);

    /// <summary>Этикетки ушли на печать: «Этикетки отправлены на печать: 4».</summary>
    public static string LabelsSent(object n) =>
        Table.Format(Keys.LabelsSent, ("n", n));

    /// <summary>Этикетки отложены: «Переоценка принята. Этикетки к печати: 4».</summary>
    public static string LabelsLater(object n) =>
        Table.Format(Keys.LabelsLater, ("n", n));

    /// <summary>Имя ПК-принтера.</summary>
    public static string Printer => Table.Get(Keys.Printer);

    /// <summary>Заголовок «Этикетки к печати».</summary>
    public static string LaterTitle => Table.Get(Keys.LaterTitle);

    /// <summary>Список отложенных пуст.</summary>
    public static string LaterEmpty => Table.Get(Keys.LaterEmpty);

    /// <summary>Печать всех отложенных.</summary>
    public static string PrintAll(object n) =>
        Table.Format(Keys.PrintAll, ("n", n));

    /// <summary>Очистка списка отложенных.</summary>
    public static string ClearLater => Table.Get(Keys.ClearLater);

    /// <summary>Строка ревизии.</summary>
    public static string Checked(object n) =>
        Table.Format(Keys.Checked, ("n", n));

    /// <summary>Расхождения.</summary>
    public static string Mismatches(object n) =>
        Table.Format(Keys.Mismatches, ("n", n));

    /// <summary>Этикетка верная.</summary>
    public static string LabelOk => Table.Get(Keys.LabelOk);

    /// <summary>Этикетка расходится: «Этикетка 120,00 / Система 150,00».</summary>
    public static string LabelWrong(object shelf, object system) =>
        Table.Format(Keys.LabelWrong, ("shelf", shelf), ("system", system));

    /// <summary>Печать расхождений.</summary>
    public static string PrintMismatches(object n) =>
        Table.Format(Keys.PrintMismatches, ("n", n));

    /// <summary>Перенос в «к печати».</summary>
    public static string ToLater(object n) =>
        Table.Format(Keys.ToLater, ("n", n));

    /// <summary>Завершающая сводка и кнопка завершения.</summary>
    public static string FinishAudit => Table.Get(Keys.FinishAudit);

    /// <summary>Сводка ревизии.</summary>
    public static string AuditFinished(object n) =>
        Table.Format(Keys.AuditFinished, ("n", n));

    /// <summary>Повтор ревизии с чистого листа.</summary>
    public static string StartOver => Table.Get(Keys.StartOver);

    /// <summary>Карта таблицы, подвязанной к инициализатору C#.</summary>
    public static readonly GarvoraStringTable Table =
        new(typeof(PricingStrings).Assembly,
            "Garvora.Tsd.Strings.PricingStrings", "tsdPricing");


    /// <summary>Все ключи набора.</summary>
    public static readonly string[] AllKeys =
    {
        Keys.RepricingTitle,
        Keys.AuditTitle,
        Keys.CodeField,
        Keys.ScanHint,
        Keys.Find,
        Keys.EmptyRepricing,
        Keys.EmptyAudit,
        Keys.CurrentPrice,
        Keys.NoPrice,
        Keys.OverrideNote,
        Keys.NewPrice,
        Keys.SetPrice,
        Keys.ShelfPrice,
        Keys.PriceInvalid,
        Keys.Matches,
        Keys.Differs,
        Keys.NotInCatalog,
        Keys.NotProduct,
        Keys.SeveralProducts,
        Keys.ItemsCount,
        Keys.Change,
        Keys.NoChange,
        Keys.Remove,
        Keys.Pending,
        Keys.Rejected,
        Keys.PrintOnApply,
        Keys.Apply,
        Keys.Applied,
        Keys.SavedOffline,
        Keys.PostFailed,
        Keys.NoRight,
        Keys.LabelsSent,
        Keys.LabelsLater,
        Keys.Printer,
        Keys.LaterTitle,
        Keys.LaterEmpty,
        Keys.PrintAll,
        Keys.ClearLater,
        Keys.Checked,
        Keys.Mismatches,
        Keys.LabelOk,
        Keys.LabelWrong,
        Keys.PrintMismatches,
        Keys.ToLater,
        Keys.FinishAudit,
        Keys.AuditFinished,
        Keys.StartOver
    };

    /// <summary>Ключи ресурса.</summary>
    public static class Keys
    {
        /// <summary>RepricingTitle</summary>
        public const string RepricingTitle = "RepricingTitle";

        /// <summary>AuditTitle</summary>
        public const string AuditTitle = "AuditTitle";

        /// <summary>CodeField</summary>
        public const string CodeField = "CodeField";

        /// <summary>ScanHint</summary>
        public const string ScanHint = "ScanHint";

        /// <summary>Find</summary>
        public const string Find = "Find";

        /// <summary>EmptyRepricing</summary>
        public const string EmptyRepricing = "EmptyRepricing";

        /// <summary>EmptyAudit</summary>
        public const string EmptyAudit = "EmptyAudit";

        /// <summary>CurrentPrice</summary>
        public const string CurrentPrice = "CurrentPrice";

        /// <summary>NoPrice</summary>
        public const string NoPrice = "NoPrice";

        /// <summary>OverrideNote</summary>
        public const string OverrideNote = "OverrideNote";

        /// <summary>NewPrice</summary>
        public const string NewPrice = "NewPrice";

        /// <summary>SetPrice</summary>
        public const string SetPrice = "SetPrice";

        /// <summary>ShelfPrice</summary>
        public const string ShelfPrice = "ShelfPrice";

        /// <summary>PriceInvalid</summary>
        public const string PriceInvalid = "PriceInvalid";

        /// <summary>Matches</summary>
        public const string Matches = "Matches";

        /// <summary>Differs</summary>
        public const string Differs = "Differs";

        /// <summary>NotInCatalog</summary>
        public const string NotInCatalog = "NotInCatalog";

        /// <summary>NotProduct</summary>
        public const string NotProduct = "NotProduct";

        /// <summary>SeveralProducts</summary>
        public const string SeveralProducts = "SeveralProducts";

        /// <summary>ItemsCount</summary>
        public const string ItemsCount = "ItemsCount";

        /// <summary>Change</summary>
        public const string Change = "Change";

        /// <summary>NoChange</summary>
        public const string NoChange = "NoChange";

        /// <summary>Remove</summary>
        public const string Remove = "Remove";

        /// <summary>Pending</summary>
        public const string Pending = "Pending";

        /// <summary>Rejected</summary>
        public const string Rejected = "Rejected";

        /// <summary>PrintOnApply</summary>
        public const string PrintOnApply = "PrintOnApply";

        /// <summary>Apply</summary>
        public const string Apply = "Apply";

        /// <summary>Applied</summary>
        public const string Applied = "Applied";

        /// <summary>SavedOffline</summary>
        public const string SavedOffline = "SavedOffline";

        /// <summary>PostFailed</summary>
        public const string PostFailed = "PostFailed";

        /// <summary>NoRight</summary>
        public const string NoRight = "NoRight";

        /// <summary>LabelsSent</summary>
        public const string LabelsSent = "LabelsSent";

        /// <summary>LabelsLater</summary>
        public const string LabelsLater = "LabelsLater";

        /// <summary>Printer</summary>
        public const string Printer = "Printer";

        /// <summary>LaterTitle</summary>
        public const string LaterTitle = "LaterTitle";

        /// <summary>LaterEmpty</summary>
        public const string LaterEmpty = "LaterEmpty";

        /// <summary>PrintAll</summary>
        public const string PrintAll = "PrintAll";

        /// <summary>ClearLater</summary>
        public const string ClearLater = "ClearLater";

        /// <summary>Checked</summary>
        public const string Checked = "Checked";

        /// <summary>Mismatches</summary>
        public const string Mismatches = "Mismatches";

        /// <summary>LabelOk</summary>
        public const string LabelOk = "LabelOk";

        /// <summary>LabelWrong</summary>
        public const string LabelWrong = "LabelWrong";

        /// <summary>PrintMismatches</summary>
        public const string PrintMismatches = "PrintMismatches";

        /// <summary>ToLater</summary>
        public const string ToLater = "ToLater";

        /// <summary>FinishAudit</summary>
        public const string FinishAudit = "FinishAudit";

        /// <summary>AuditFinished</summary>
        public const string AuditFinished = "AuditFinished";

        /// <summary>StartOver</summary>
        public const string StartOver = "StartOver";

    }

    /// <summary>Регистрация карты в <c>GarvoraStrings</c> при загрузке сборки.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void RegisterTable() =>
        Garvora.UI.Localization.GarvoraStrings.Register(Table);
}
