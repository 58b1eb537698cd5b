namespace Garvora.Orders.RuSale;

/// <summary>Реквизиты одной алкогольной позиции, нужные для пробития чека на расчёте: код ЕГАИС, акцизная марка и цена.</summary>
/// <param name="AlcCode">Код ЕГАИС.</param>
/// <param name="EgaisMark">Акцизная марка позиции.</param>
/// <param name="Ean">Штрихкод (EAN) позиции.</param>
/// <param name="MinUnitPrice">Минимально допустимая цена за штуку; пусто — не задана.</param>
public sealed record EgaisLineRequisites(string AlcCode, string EgaisMark, string Ean, double? MinUnitPrice);
