
namespace Garvora.Pos.Money;

/// <summary>
/// Локализованные подписи документа «внесение/выплата» (слип принтера
/// чеков): заголовки, типы, категории, поля. Набор значений приходит с
/// экрана из локализации, ключи-коды — из домена.
/// </summary>
public sealed record MovementSlipLabels(
    string Title, string Type, string Category,
    string Counterparty, string SupplierDoc, string DepositDoc,
    string Amount, string Comment, string Cashier, string Date,
    string SignGave, string SignGot,
    IReadOnlyDictionary<CashMovementType, string> TypeNames,
    IReadOnlyDictionary<string, string> CategoryNames);
