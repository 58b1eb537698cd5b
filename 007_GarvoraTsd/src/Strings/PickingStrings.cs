using Garvora.UI.Localization;

namespace Garvora.Tsd.Strings;

/// <summary>
/// Кирпич набора заказов (#21.2): хабы, лоты, маршрут, корзина, короба, сдача.
/// </summary>
public static class PickingStrings
{
    /// <summary>Шапка плитки на хабе.</summary>
    public static string Title => Table.Get(Keys.Title);

    /// <summary>Пусто: никаких заказов.</summary>
    public static string ListsEmpty => Table.Get(Keys.ListsEmpty);

    /// <summary>Показана копия с прошлого входа, сеть недоступна.</summary>
    public static string SavedCopy(object time) =>
        Table.Format(Keys.SavedCopy, ("time", time));

    /// <summary>Показать нечего: и сеть нет, и копии не было.</summary>
    public static string NoSaved => Table.Get(Keys.NoSaved);

    /// <summary>Не удалось обновить из сети совсем (сеть есть, но ответ плохой).</summary>
    public static string LoadFailed(object reason) =>
        Table.Format(Keys.LoadFailed, ("reason", reason));

    /// <summary>Кнопка обновления списка.</summary>
    public static string Refresh => Table.Get(Keys.Refresh);

    /// <summary>Заголовок экрана одного листа: «Лист · 12 заказов».</summary>
    public static string ListTitle(object orders) =>
        Table.Format(Keys.ListTitle, ("orders", orders));

    /// <summary>Плитка: «12 заказов · 47 строк».</summary>
    public static string OrdersLines(object n, object lines) =>
        Table.Format(Keys.OrdersLines, ("n", n), ("lines", lines));

    /// <summary>Счётчик соседней строки: «собрано 31/47».</summary>
    public static string LinesDone(object done, object total) =>
        Table.Format(Keys.LinesDone, ("done", done), ("total", total));

    /// <summary>На лоте есть препятствия (#21.1 карантин): «ждут решения 3».</summary>
    public static string PendingDecisions(object n) =>
        Table.Format(Keys.PendingDecisions, ("n", n));

    /// <summary>«Сейчас работают: 2 сотр.»</summary>
    public static string Pickers(object n) =>
        Table.Format(Keys.Pickers, ("n", n));

    /// <summary>Заголовок «Мои заказы».</summary>
    public static string Mine => Table.Get(Keys.Mine);

    /// <summary>Кнопка захвата заказа.</summary>
    public static string Take => Table.Get(Keys.Take);

    /// <summary>Кнопка «продолжить» — уже свой заказ.</summary>
    public static string ContinueWork => Table.Get(Keys.ContinueWork);

    /// <summary>Кнопка открытия заказа без захвата (контроль).</summary>
    public static string Open => Table.Get(Keys.Open);

    /// <summary>Статус New.</summary>
    public static string StatusNew => Table.Get(Keys.StatusNew);

    /// <summary>Статус Picking.</summary>
    public static string StatusPicking => Table.Get(Keys.StatusPicking);

    /// <summary>Статус Picked.</summary>
    public static string StatusPicked => Table.Get(Keys.StatusPicked);

    /// <summary>Статус Checking.</summary>
    public static string StatusChecking => Table.Get(Keys.StatusChecking);

    /// <summary>Статус Checked.</summary>
    public static string StatusChecked => Table.Get(Keys.StatusChecked);

    /// <summary>Статус HandedOver.</summary>
    public static string StatusHandedOver => Table.Get(Keys.StatusHandedOver);

    /// <summary>Статус Cancelled.</summary>
    public static string StatusCancelled => Table.Get(Keys.StatusCancelled);

    /// <summary>Вкладка маршрута.</summary>
    public static string TabRoute => Table.Get(Keys.TabRoute);

    /// <summary>Вкладка корзины.</summary>
    public static string TabPlaces => Table.Get(Keys.TabPlaces);

    /// <summary>Вкладка контроля.</summary>
    public static string TabCheck => Table.Get(Keys.TabCheck);

    /// <summary>Подсказка захвата: показать ящик на стеллаже.</summary>
    public static string TakeHint => Table.Get(Keys.TakeHint);

    /// <summary>Подсказка рабочего экрана: просят ящик или задачу.</summary>
    public static string CellNeed(object cell) =>
        Table.Format(Keys.CellNeed, ("cell", cell));

    /// <summary>Адрес не задан.</summary>
    public static string NoCell => Table.Get(Keys.NoCell);

    /// <summary>Пояснение к порядку маршрута: текущий ящик обведён.</summary>
    public static string YouAreAt(object cell) =>
        Table.Format(Keys.YouAreAt, ("cell", cell));

    /// <summary>Подсказка: сначала ящик.</summary>
    public static string ScanCellFirst(object cell) =>
        Table.Format(Keys.ScanCellFirst, ("cell", cell));

    /// <summary>Подсказка: остаток строки.</summary>
    public static string LeftOf(object left, object qty, object unit) =>
        Table.Format(Keys.LeftOf, ("left", left), ("qty", qty), ("unit", unit));

    /// <summary>Подсказка: отсканируйте товар этой строки.</summary>
    public static string ScanItem => Table.Get(Keys.ScanItem);

    /// <summary>Заказ собран — осталось сдать корзины.</summary>
    public static string AllPicked => Table.Get(Keys.AllPicked);

    /// <summary>Заказ собран — ждём контролёра.</summary>
    public static string AllPickedWaiting => Table.Get(Keys.AllPickedWaiting);

    /// <summary>Пометка строки: полностью набрана — все собраны, без исключений.</summary>
    public static string LineDone => Table.Get(Keys.LineDone);

    /// <summary>Пиктограмма строки «ещё не взята» — обведённый круг, тот же силуэт, что на хабе.</summary>
    public static string LinePending => Table.Get(Keys.LinePending);

    /// <summary>Пометка строки после недостачи, решения нет: «Не хватает {qty}».</summary>
    public static string LineShortOpen(object qty) =>
        Table.Format(Keys.LineShortOpen, ("qty", qty));

    /// <summary>Пометка строки после недостачи, решение снабжения есть: «Докуплено {qty}».</summary>
    public static string LineShortAccepted(object qty) =>
        Table.Format(Keys.LineShortAccepted, ("qty", qty));

    /// <summary>Пометка строки после замены, решения нет: «Ждём аналог {name} · {qty}».</summary>
    public static string LineSubPending(object name, object qty) =>
        Table.Format(Keys.LineSubPending, ("name", name), ("qty", qty));

    /// <summary>Пометка строки после замены, решение принято: «Аналог {name} · {qty}».</summary>
    public static string LineSubAccepted(object name, object qty) =>
        Table.Format(Keys.LineSubAccepted, ("name", name), ("qty", qty));

    /// <summary>Пометка строки после отмены менеджером.</summary>
    public static string LineCancelled => Table.Get(Keys.LineCancelled);

    /// <summary>Пометка строки возврата.</summary>
    public static string LineReturn(object qty) =>
        Table.Format(Keys.LineReturn, ("qty", qty));

    /// <summary>Пометка «Отказ (причина)».</summary>
    public static string LineRejected(object reason) =>
        Table.Format(Keys.LineRejected, ("reason", reason));

    /// <summary>Пометка «контроль N/M».</summary>
    public static string LineChecked(object @checked, object covered) =>
        Table.Format(Keys.LineChecked, ("checked", @checked), ("covered", covered));

    /// <summary>Кнопка нехватки.</summary>
    public static string Short => Table.Get(Keys.Short);

    /// <summary>Заголовок нехватки.</summary>
    public static string ShortTitle => Table.Get(Keys.ShortTitle);

    /// <summary>Подтверждение нехватки.</summary>
    public static string ShortSend => Table.Get(Keys.ShortSend);

    /// <summary>Кнопка замены.</summary>
    public static string Substitute => Table.Get(Keys.Substitute);

    /// <summary>Подсказка замены.</summary>
    public static string SubstituteHint(object name) =>
        Table.Format(Keys.SubstituteHint, ("name", name));

    /// <summary>Кнопка отмены позиции.</summary>
    public static string Cancel => Table.Get(Keys.Cancel);

    /// <summary>Кнопка пропуска ящика (#21.1).</summary>
    public static string Skip => Table.Get(Keys.Skip);

    /// <summary>Кнопка отмены действия.</summary>
    public static string Undo => Table.Get(Keys.Undo);

    /// <summary>Подпись «к взятию».</summary>
    public static string Qty => Table.Get(Keys.Qty);

    /// <summary>Кнопка «Корзина #N».</summary>
    public static string Place(object n) =>
        Table.Format(Keys.Place, ("n", n));

    /// <summary>Имя вкладки корзин до первой привязки.</summary>
    public static string NoPlace => Table.Get(Keys.NoPlace);

    /// <summary>Кнопка «новая корзина».</summary>
    public static string NewPlace => Table.Get(Keys.NewPlace);

    /// <summary>«в очереди: 3» — операции ждут сети (#21.1.5).</summary>
    public static string WaitingSend(object n) =>
        Table.Format(Keys.WaitingSend, ("n", n));

    /// <summary>Положено N шт.</summary>
    public static string MsgCollected(object name, object qty) =>
        Table.Format(Keys.MsgCollected, ("name", name), ("qty", qty));

    /// <summary>«Контроль — {имя}».</summary>
    public static string MsgChecked(object name) =>
        Table.Format(Keys.MsgChecked, ("name", name));

    /// <summary>Товар не из этого заказа.</summary>
    public static string MsgNotInList(object name) =>
        Table.Format(Keys.MsgNotInList, ("name", name));

    /// <summary>Товар уже набран.</summary>
    public static string MsgAlreadyCollected(object name) =>
        Table.Format(Keys.MsgAlreadyCollected, ("name", name));

    /// <summary>Товар в корзину не взят.</summary>
    public static string MsgNotCollected(object name) =>
        Table.Format(Keys.MsgNotCollected, ("name", name));

    /// <summary>Не тот ящик.</summary>
    public static string MsgCellWrong(object cell) =>
        Table.Format(Keys.MsgCellWrong, ("cell", cell));

    /// <summary>Сначала ящик, потом товар.</summary>
    public static string MsgCellRequired => Table.Get(Keys.MsgCellRequired);

    /// <summary>Товар из чужой плитки.</summary>
    public static string MsgOtherList => Table.Get(Keys.MsgOtherList);

    /// <summary>Выбор отправлен.</summary>
    public static string MsgSubstituteSent(object name) =>
        Table.Format(Keys.MsgSubstituteSent, ("name", name));

    /// <summary>Недостача отправлена.</summary>
    public static string MsgShortSent => Table.Get(Keys.MsgShortSent);

    /// <summary>Действие отменено.</summary>
    public static string MsgUndone => Table.Get(Keys.MsgUndone);

    /// <summary>Нечего отменять.</summary>
    public static string MsgNothingToUndo => Table.Get(Keys.MsgNothingToUndo);

    /// <summary>Сначала сеть.</summary>
    public static string MsgNeedNetwork => Table.Get(Keys.MsgNeedNetwork);

    /// <summary>Операция в очереди: уйдёт при появлении сети.</summary>
    public static string MsgWaitQueue => Table.Get(Keys.MsgWaitQueue);

    /// <summary>Корзины сданы — контролёр получил заказ.</summary>
    public static string MsgHandedOver => Table.Get(Keys.MsgHandedOver);

    /// <summary>Решение принято — позиция выдаётся по новому.</summary>
    public static string MsgResolved => Table.Get(Keys.MsgResolved);

    /// <summary>Заказ у другого контролёра.</summary>
    public static string MsgCheckByOther => Table.Get(Keys.MsgCheckByOther);

    /// <summary>Запись в журнале: базовый текст провала связи, причина без адреса.</summary>
    public static string MsgFailed(object reason) =>
        Table.Format(Keys.MsgFailed, ("reason", reason));

    /// <summary>Неопознанный код отклонения.</summary>
    public static string MsgUnknown(object code) =>
        Table.Format(Keys.MsgUnknown, ("code", code));

    /// <summary>Плитка занята (файловая блокировка).</summary>
    public static string MsgBlocked => Table.Get(Keys.MsgBlocked);

    /// <summary>На вкладке не осталось корзин.</summary>
    public static string PlacesEmpty => Table.Get(Keys.PlacesEmpty);

    /// <summary>«Лежит: 12 позиций».</summary>
    public static string PlaceLines(object n) =>
        Table.Format(Keys.PlaceLines, ("n", n));

    /// <summary>Подпись веса корзины.</summary>
    public static string WeightG => Table.Get(Keys.WeightG);

    /// <summary>Кнопка сохранения веса.</summary>
    public static string SaveWeight => Table.Get(Keys.SaveWeight);

    /// <summary>Кнопка печати этикетки.</summary>
    public static string PrintLabel => Table.Get(Keys.PrintLabel);

    /// <summary>Кнопка ПК-печати.</summary>
    public static string PrintPc => Table.Get(Keys.PrintPc);

    /// <summary>Успех печати.</summary>
    public static string Printed => Table.Get(Keys.Printed);

    /// <summary>Провал печати.</summary>
    public static string PrintFailed => Table.Get(Keys.PrintFailed);

    /// <summary>«Сейчас на корзине № — {имя}».</summary>
    public static string CurrentPlace(object place) =>
        Table.Format(Keys.CurrentPlace, ("place", place));

    /// <summary>Счётчик проконтролированных позиций.</summary>
    public static string CheckProgress(object done, object total) =>
        Table.Format(Keys.CheckProgress, ("done", done), ("total", total));

    /// <summary>Подсказка контроля.</summary>
    public static string CheckHint => Table.Get(Keys.CheckHint);

    /// <summary>Кнопка сдачи контролёру не готова.</summary>
    public static string CheckNotReady => Table.Get(Keys.CheckNotReady);

    /// <summary>Заказ вёл другой контролёр.</summary>
    public static string CheckByOtherNote => Table.Get(Keys.CheckByOtherNote);

    /// <summary>Кнопка «Сдать».</summary>
    public static string Handover => Table.Get(Keys.Handover);

    /// <summary>Кнопка листа сдачи менеджеру (#22.4).</summary>
    public static string HandoverSkip => Table.Get(Keys.HandoverSkip);

    /// <summary>Заказ уже сдан контролёру.</summary>
    public static string HandedOverNote => Table.Get(Keys.HandedOverNote);

    /// <summary>Заказ снят менеджером.</summary>
    public static string CancelledNote => Table.Get(Keys.CancelledNote);

    /// <summary>Кнопка «Принять недостачу».</summary>
    public static string AcceptShort => Table.Get(Keys.AcceptShort);

    /// <summary>Кнопка «Принять выбор».</summary>
    public static string AcceptSubstitute => Table.Get(Keys.AcceptSubstitute);

    /// <summary>Кнопка «Отклонить».</summary>
    public static string RejectSubstitute => Table.Get(Keys.RejectSubstitute);

    /// <summary>Кнопка «Снять позицию».</summary>
    public static string CancelLine => Table.Get(Keys.CancelLine);

    /// <summary>Номер заказа в решении.</summary>
    public static string Order(object order) =>
        Table.Format(Keys.Order, ("order", order));

    /// <summary>Отказ: чужой лот / чужой заказ.</summary>
    public static string RForbidden => Table.Get(Keys.RForbidden);

    /// <summary>Нет свободных экземпляров (не хватает).</summary>
    public static string RPlanExceeded => Table.Get(Keys.RPlanExceeded);

    /// <summary>Заказ не принимает операций.</summary>
    public static string RClosed => Table.Get(Keys.RClosed);

    /// <summary>Операция non-terminal: есть открытое препятствие.</summary>
    public static string RInvalid => Table.Get(Keys.RInvalid);

    /// <summary>Набор не свернул корзины (валидация сервера, код 4).</summary>
    public static string RValidation => Table.Get(Keys.RValidation);

    /// <summary>Заказ или товар не найден.</summary>
    public static string RNotFound => Table.Get(Keys.RNotFound);

    /// <summary>Заказ вести не взялись — возьмите его занова.</summary>
    public static string RCellRequired => Table.Get(Keys.RCellRequired);

    /// <summary>Контроль — под заказ другого монитора.</summary>
    public static string RCheckByOther => Table.Get(Keys.RCheckByOther);

    /// <summary>Недостача уже заявлена ровно.</summary>
    public static string RDuplicate => Table.Get(Keys.RDuplicate);

    /// <summary>Карта таблицы, подвязанной к инициализатору C#.</summary>
    public static readonly GarvoraStringTable Table =
        new(typeof(PickingStrings).Assembly,
            "Garvora.Tsd.Strings.PickingStrings", "tsdPicking");


    /// <summary>Все ключи набора.</summary>
    public static readonly string[] AllKeys =
    {
        Keys.Title,
        Keys.ListsEmpty,
        Keys.SavedCopy,
        Keys.NoSaved,
        Keys.LoadFailed,
        Keys.Refresh,
        Keys.ListTitle,
        Keys.OrdersLines,
        Keys.LinesDone,
        Keys.PendingDecisions,
        Keys.Pickers,
        Keys.Mine,
        Keys.Take,
        Keys.ContinueWork,
        Keys.Open,
        Keys.StatusNew,
        Keys.StatusPicking,
        Keys.StatusPicked,
        Keys.StatusChecking,
        Keys.StatusChecked,
        Keys.StatusHandedOver,
        Keys.StatusCancelled,
        Keys.TabRoute,
        Keys.TabPlaces,
        Keys.TabCheck,
        Keys.TakeHint,
        Keys.CellNeed,
        Keys.NoCell,
        Keys.YouAreAt,
        Keys.ScanCellFirst,
        Keys.LeftOf,
        Keys.ScanItem,
        Keys.AllPicked,
        Keys.AllPickedWaiting,
        Keys.LineDone,
        Keys.LinePending,
        Keys.LineShortOpen,
        Keys.LineShortAccepted,
        Keys.LineSubPending,
        Keys.LineSubAccepted,
        Keys.LineCancelled,
        Keys.LineReturn,
        Keys.LineRejected,
        Keys.LineChecked,
        Keys.Short,
        Keys.ShortTitle,
        Keys.ShortSend,
        Keys.Substitute,
        Keys.SubstituteHint,
        Keys.Cancel,
        Keys.Skip,
        Keys.Undo,
        Keys.Qty,
        Keys.Place,
        Keys.NoPlace,
        Keys.NewPlace,
        Keys.WaitingSend,
        Keys.MsgCollected,
        Keys.MsgChecked,
        Keys.MsgNotInList,
        Keys.MsgAlreadyCollected,
        Keys.MsgNotCollected,
        Keys.MsgCellWrong,
        Keys.MsgCellRequired,
        Keys.MsgOtherList,
        Keys.MsgSubstituteSent,
        Keys.MsgShortSent,
        Keys.MsgUndone,
        Keys.MsgNothingToUndo,
        Keys.MsgNeedNetwork,
        Keys.MsgWaitQueue,
        Keys.MsgHandedOver,
        Keys.MsgResolved,
        Keys.MsgCheckByOther,
        Keys.MsgFailed,
        Keys.MsgUnknown,
        Keys.MsgBlocked,
        Keys.PlacesEmpty,
        Keys.PlaceLines,
        Keys.WeightG,
        Keys.SaveWeight,
        Keys.PrintLabel,
        Keys.PrintPc,
        Keys.Printed,
        Keys.PrintFailed,
        Keys.CurrentPlace,
        Keys.CheckProgress,
        Keys.CheckHint,
        Keys.CheckNotReady,
        Keys.CheckByOtherNote,
        Keys.Handover,
        Keys.HandoverSkip,
        Keys.HandedOverNote,
        Keys.CancelledNote,
        Keys.AcceptShort,
        Keys.AcceptSubstitute,
        Keys.RejectSubstitute,
        Keys.CancelLine,
        Keys.Order,
        Keys.RForbidden,
        Keys.RPlanExceeded,
        Keys.RClosed,
        Keys.RInvalid,
        Keys.RValidation,
        Keys.RNotFound,
        Keys.RCellRequired,
        Keys.RCheckByOther,
        Keys.RDuplicate
    };

    /// <summary>Ключи ресурса.</summary>
    public static class Keys
    {
        /// <summary>Title</summary>
        public const string Title = "Title";

        /// <summary>ListsEmpty</summary>
        public const string ListsEmpty = "ListsEmpty";

        /// <summary>SavedCopy</summary>
        public const string SavedCopy = "SavedCopy";

        /// <summary>NoSaved</summary>
        public const string NoSaved = "NoSaved";

        /// <summary>LoadFailed</summary>
        public const string LoadFailed = "LoadFailed";

        /// <summary>Refresh</summary>
        public const string Refresh = "Refresh";

        /// <summary>ListTitle</summary>
        public const string ListTitle = "ListTitle";

        /// <summary>OrdersLines</summary>
        public const string OrdersLines = "OrdersLines";

        /// <summary>LinesDone</summary>
        public const string LinesDone = "LinesDone";

        /// <summary>PendingDecisions</summary>
        public const string PendingDecisions = "PendingDecisions";

        /// <summary>Pickers</summary>
        public const string Pickers = "Pickers";

        /// <summary>Mine</summary>
        public const string Mine = "Mine";

        /// <summary>Take</summary>
        public const string Take = "Take";

        /// <summary>ContinueWork</summary>
        public const string ContinueWork = "ContinueWork";

        /// <summary>Open</summary>
        public const string Open = "Open";

        /// <summary>StatusNew</summary>
        public const string StatusNew = "StatusNew";

        /// <summary>StatusPicking</summary>
        public const string StatusPicking = "StatusPicking";

        /// <summary>StatusPicked</summary>
        public const string StatusPicked = "StatusPicked";

        /// <summary>StatusChecking</summary>
        public const string StatusChecking = "StatusChecking";

        /// <summary>StatusChecked</summary>
        public const string StatusChecked = "StatusChecked";

        /// <summary>StatusHandedOver</summary>
        public const string StatusHandedOver = "StatusHandedOver";

        /// <summary>StatusCancelled</summary>
        public const string StatusCancelled = "StatusCancelled";

        /// <summary>TabRoute</summary>
        public const string TabRoute = "TabRoute";

        /// <summary>TabPlaces</summary>
        public const string TabPlaces = "TabPlaces";

        /// <summary>TabCheck</summary>
        public const string TabCheck = "TabCheck";

        /// <summary>TakeHint</summary>
        public const string TakeHint = "TakeHint";

        /// <summary>CellNeed</summary>
        public const string CellNeed = "CellNeed";

        /// <summary>NoCell</summary>
        public const string NoCell = "NoCell";

        /// <summary>YouAreAt</summary>
        public const string YouAreAt = "YouAreAt";

        /// <summary>ScanCellFirst</summary>
        public const string ScanCellFirst = "ScanCellFirst";

        /// <summary>LeftOf</summary>
        public const string LeftOf = "LeftOf";

        /// <summary>ScanItem</summary>
        public const string ScanItem = "ScanItem";

        /// <summary>AllPicked</summary>
        public const string AllPicked = "AllPicked";

        /// <summary>AllPickedWaiting</summary>
        public const string AllPickedWaiting = "AllPickedWaiting";

        /// <summary>LineDone</summary>
        public const string LineDone = "LineDone";

        /// <summary>LinePending</summary>
        public const string LinePending = "LinePending";

        /// <summary>LineShortOpen</summary>
        public const string LineShortOpen = "LineShortOpen";

        /// <summary>LineShortAccepted</summary>
        public const string LineShortAccepted = "LineShortAccepted";

        /// <summary>LineSubPending</summary>
        public const string LineSubPending = "LineSubPending";

        /// <summary>LineSubAccepted</summary>
        public const string LineSubAccepted = "LineSubAccepted";

        /// <summary>LineCancelled</summary>
        public const string LineCancelled = "LineCancelled";

        /// <summary>LineReturn</summary>
        public const string LineReturn = "LineReturn";

        /// <summary>LineRejected</summary>
        public const string LineRejected = "LineRejected";

        /// <summary>LineChecked</summary>
        public const string LineChecked = "LineChecked";

        /// <summary>Short</summary>
        public const string Short = "Short";

        /// <summary>ShortTitle</summary>
        public const string ShortTitle = "ShortTitle";

        /// <summary>ShortSend</summary>
        public const string ShortSend = "ShortSend";

        /// <summary>Substitute</summary>
        public const string Substitute = "Substitute";

        /// <summary>SubstituteHint</summary>
        public const string SubstituteHint = "SubstituteHint";

        /// <summary>Cancel</summary>
        public const string Cancel = "Cancel";

        /// <summary>Skip</summary>
        public const string Skip = "Skip";

        /// <summary>Undo</summary>
        public const string Undo = "Undo";

        /// <summary>Qty</summary>
        public const string Qty = "Qty";

        /// <summary>Place</summary>
        public const string Place = "Place";

        /// <summary>NoPlace</summary>
        public const string NoPlace = "NoPlace";

        /// <summary>NewPlace</summary>
        public const string NewPlace = "NewPlace";

        /// <summary>WaitingSend</summary>
        public const string WaitingSend = "WaitingSend";

        /// <summary>MsgCollected</summary>
        public const string MsgCollected = "MsgCollected";

        /// <summary>MsgChecked</summary>
        public const string MsgChecked = "MsgChecked";

        /// <summary>MsgNotInList</summary>
        public const string MsgNotInList = "MsgNotInList";

        /// <summary>MsgAlreadyCollected</summary>
        public const string MsgAlreadyCollected = "MsgAlreadyCollected";

        /// <summary>MsgNotCollected</summary>
        public const string MsgNotCollected = "MsgNotCollected";

        /// <summary>MsgCellWrong</summary>
        public const string MsgCellWrong = "MsgCellWrong";

        /// <summary>MsgCellRequired</summary>
        public const string MsgCellRequired = "MsgCellRequired";

        /// <summary>MsgOtherList</summary>
        public const string MsgOtherList = "MsgOtherList";

        /// <summary>MsgSubstituteSent</summary>
        public const string MsgSubstituteSent = "MsgSubstituteSent";

        /// <summary>MsgShortSent</summary>
        public const string MsgShortSent = "MsgShortSent";

        /// <summary>MsgUndone</summary>
        public const string MsgUndone = "MsgUndone";

        /// <summary>MsgNothingToUndo</summary>
        public const string MsgNothingToUndo = "MsgNothingToUndo";

        /// <summary>MsgNeedNetwork</summary>
        public const string MsgNeedNetwork = "MsgNeedNetwork";

        /// <summary>MsgWaitQueue</summary>
        public const string MsgWaitQueue = "MsgWaitQueue";

        /// <summary>MsgHandedOver</summary>
        public const string MsgHandedOver = "MsgHandedOver";

        /// <summary>MsgResolved</summary>
        public const string MsgResolved = "MsgResolved";

        /// <summary>MsgCheckByOther</summary>
        public const string MsgCheckByOther = "MsgCheckByOther";

        /// <summary>MsgFailed</summary>
        public const string MsgFailed = "MsgFailed";

        /// <summary>MsgUnknown</summary>
        public const string MsgUnknown = "MsgUnknown";

        /// <summary>MsgBlocked</summary>
        public const string MsgBlocked = "MsgBlocked";

        /// <summary>PlacesEmpty</summary>
        public const string PlacesEmpty = "PlacesEmpty";

        /// <summary>PlaceLines</summary>
        public const string PlaceLines = "PlaceLines";

        /// <summary>WeightG</summary>
        public const string WeightG = "WeightG";

        /// <summary>SaveWeight</summary>
        public const string SaveWeight = "SaveWeight";

        /// <summary>PrintLabel</summary>
        public const string PrintLabel = "PrintLabel";

        /// <summary>PrintPc</summary>
        public const string PrintPc = "PrintPc";

        /// <summary>Printed</summary>
        public const string Printed = "Printed";

        /// <summary>PrintFailed</summary>
        public const string PrintFailed = "PrintFailed";

        /// <summary>CurrentPlace</summary>
        public const string CurrentPlace = "CurrentPlace";

        /// <summary>CheckProgress</summary>
        public const string CheckProgress = "CheckProgress";

        /// <summary>CheckHint</summary>
        public const string CheckHint = "CheckHint";

        /// <summary>CheckNotReady</summary>
        public const string CheckNotReady = "CheckNotReady";

        /// <summary>CheckByOtherNote</summary>
        public const string CheckByOtherNote = "CheckByOtherNote";

        /// <summary>Handover</summary>
        public const string Handover = "Handover";

        /// <summary>HandoverSkip</summary>
        public const string HandoverSkip = "HandoverSkip";

        /// <summary>HandedOverNote</summary>
        public const string HandedOverNote = "HandedOverNote";

        /// <summary>CancelledNote</summary>
        public const string CancelledNote = "CancelledNote";

        /// <summary>AcceptShort</summary>
        public const string AcceptShort = "AcceptShort";

        /// <summary>AcceptSubstitute</summary>
        public const string AcceptSubstitute = "AcceptSubstitute";

        /// <summary>RejectSubstitute</summary>
        public const string RejectSubstitute = "RejectSubstitute";

        /// <summary>CancelLine</summary>
        public const string CancelLine = "CancelLine";

        /// <summary>Order</summary>
        public const string Order = "Order";

        /// <summary>RForbidden</summary>
        public const string RForbidden = "RForbidden";

        /// <summary>RPlanExceeded</summary>
        public const string RPlanExceeded = "RPlanExceeded";

        /// <summary>RClosed</summary>
        public const string RClosed = "RClosed";

        /// <summary>RInvalid</summary>
        public const string RInvalid = "RInvalid";

        /// <summary>RValidation</summary>
        public const string RValidation = "RValidation";

        /// <summary>RNotFound</summary>
        public const string RNotFound = "RNotFound";

        /// <summary>RCellRequired</summary>
        public const string RCellRequired = "RCellRequired";

        /// <summary>RCheckByOther</summary>
        public const string RCheckByOther = "RCheckByOther";

        /// <summary>RDuplicate</summary>
        public const string RDuplicate = "RDuplicate";

    }

    /// <summary>
    /// Регистрация карты в <c>GarvoraStrings</c>; без неё команда «Вести» #83
    /// не нашла бы заголовок и подсказку своего экрана и упала в отладочный
    /// текст.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void RegisterTable() =>
        Garvora.UI.Localization.GarvoraStrings.Register(Table);


}
