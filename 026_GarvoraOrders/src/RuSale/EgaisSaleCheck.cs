namespace Garvora.Orders.RuSale;

/// <summary>
/// Результат предробивки чека перед оплатой: что мешает пробить и фиксировать ли чек после
/// оплаты. <see cref="ByLineId"/> — реквизиты ЕГАИС позиций чека по идентификатору строки;
/// <see cref="Refusals"/> — отказы, мешающие пробить чек.
/// </summary>
public sealed record EgaisSaleCheck(
    IReadOnlyList<EgaisRefusal> Refusals,
    IReadOnlyDictionary<string, EgaisLineRequisites> ByLineId,
    bool HasAlcohol
)
{
    /// <summary>Нефискализируемый чек: реквизитов нет, фиксировать после оплаты нечего.</summary>
    public static EgaisSaleCheck None { get; } = new(Array.Empty<EgaisRefusal>(), new Dictionary<string, EgaisLineRequisites>(), false);

    /// <summary>Да, если чек нужно довести до ЕГАИС после оплаты — есть позиции с реквизитами.</summary>
    public bool NeedsFixation => ByLineId.Count > 0;
}
