namespace Garvora.Pos.Kiosk;

/// <summary>
/// Идентификация заказа, которая печатается в слипе.
/// </summary>
public abstract record KioskOrderLabel
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so every label is either
    /// WithNumber or CodeOnly.
    /// </summary>
    private KioskOrderLabel() { }

    /// <summary>Код заказа для QR/баркода.</summary>
    public abstract string Code { get; }

    /// <summary>Главный, визуально крупный номер заказа.</summary>
    public abstract string Primary { get; }

    /// <summary>Номер заказа назначен: крупно печатается «#» и номер, код идёт в QR/баркод.</summary>
    public sealed record WithNumber(string Number, string OrderCode) : KioskOrderLabel
    {
        public override string Code    => OrderCode;
        /// <summary>
        /// Number "42" prints as "#42", while Code still carries OrderCode.
        /// </summary>
        public override string Primary => "#" + Number;
    }

    /// <summary>Номера нет: крупно печатается сам код заказа.</summary>
    public sealed record CodeOnly(string OrderCode) : KioskOrderLabel
    {
        public override string Code    => OrderCode;
        public override string Primary => OrderCode;
    }
}
