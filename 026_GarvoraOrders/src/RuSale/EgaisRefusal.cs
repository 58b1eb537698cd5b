namespace Garvora.Orders.RuSale;

/// <summary>Отказ подсистемы ЕГАИС, мешающий пробить чек.</summary>
/// <param name="Kind">Вид отказа.</param>
/// <param name="Names">Названия позиций, затронутых отказом.</param>
public sealed record EgaisRefusal(EgaisRefusalKind Kind, IReadOnlyList<string> Names);
