namespace Garvora.Pos.Taking
{
    #region PosLineMoreFacts

    /// <summary>Факты о позиции, которые решают, какие действия стоят в её нижнем меню.</summary>
    public sealed record PosLineMoreFacts(
        // Позиция отменена — из меню уходят изменения; остаются печать и удаление.
        bool Cancelled,
        // Заказ открыт — изменения и отмена позиции возможны всем официантам.
        bool OpenBill,
        // Права зала — нужны сервису столов и скидкам.
        bool CanHallAdmin,
        // Сервис столов жив (заметка запросом идёт только тогда).
        bool LineNotes,
        // Scope.limits.discount допускает скидку на позицию.
        bool CanDiscount,
        // Айтем известен каталогу, его рецепт под рукой.
        bool ItemKnown,
        // Администратор доставки придержал позицию — она ждёт в черновике до решения диспетчера.
        bool Held,
        // Официант сберёг позицию перед отправкой заказа.
        bool Saved,
        // На позицию уже поставлена скидка.
        bool HasLineDiscount);
    #endregion

    #region PosLineTransition

    /// <summary>Один пункт блока «официант звал»: куда вести позицию.</summary>
    public sealed record PosLineTransition(
        string To,
        string LabelKey,
        string Style);
    #endregion
}
