namespace Garvora.Tsd.Receiving;

/// <summary>Упаковки прихода: размер упаковки и пересчёт введённых упаковок в количество строки.</summary>
public static class ReceivingQty {
    /// <summary>Упаковка: из строки заказа, затем из дополнительных заказов, затем из карточки товара.
    /// null — упаковка не известна ни одному источнику.</summary>
    public static Double? PackOf(TsdProduct p, PurchaseOrderBasis? po, IEnumerable<PurchaseOrderBasis>? extras = null) {
        // A pack of zero or less from any source is ignored and the next source is tried.
        if (po?.PackOf(p.Id) is { } fromPo and > 0) return fromPo;
        foreach (var o in extras ?? []) if (o.PackOf(p.Id) is { } fromExtra and > 0) return fromExtra;
        return (p.PackSize is > 0 and var fromCat) ? fromCat : null;
    }

    /// <summary>Количество строки прихода и число введённых упаковок: при вводе упаковками и известной
    /// упаковке — умножением, иначе ввод как есть.</summary>
    public static (Double LineQty, Double? Packs) LineQty(Double input, Boolean packs, Double? pack)
        => packs && pack is > 0 and var pk
            ? (ReceivingMath.Round6(input * pk), input)
            : (input, null);
}
