using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Egais;

/// <summary>Позиция накладной ЕГАИС. Марки не обезличены: конкретный экземпляр — только после скана.</summary>
public sealed record EgaisPosition(string Identity, string FullName, string AlcCode, string Capacity, string Quantity, string Price, string F2RegId, IReadOnlyList<string> Marks)
{
    /// <summary>
    /// A position counts as marked only when at least one expected mark is listed; an empty list
    /// means it is accepted by quantity alone.
    /// </summary>
    public bool Marked => Marks.Count > 0;
    /// <summary>
    /// Accepts a comma decimal separator, so "0,75" parses as 0.75; unparsable or empty text yields
    /// 0 rather than throwing.
    /// </summary>
    public double QuantityNumber => double.TryParse(Quantity.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
}

/// <summary>Вердикт сканированного КМ для позиции накладной.</summary>
public abstract record MarkVerdict
{
    /// <summary>
    /// The private constructor keeps the verdict set closed to the four nested records, so a switch
    /// over them covers every case.
    /// </summary>
    private MarkVerdict() { }

    /// <summary>КМ найден в позиции накладной.</summary>
    public sealed record Accepted(EgaisPosition Position) : MarkVerdict;
    /// <summary>КМ уже был отсканирован; Position — его позиция, null для КМ не из накладной.</summary>
    public sealed record Duplicate(EgaisPosition? Position) : MarkVerdict;
    /// <summary>Лишний КМ — не из накладной.</summary>
    public sealed record Extra : MarkVerdict
    {
        /// <summary>
        /// Extra carries no position, so one shared instance serves every such scan.
        /// </summary>
        public static readonly Extra Instance = new();
    }
    /// <summary>Код не является КМ.</summary>
    public sealed record NotAMark : MarkVerdict
    {
        public static readonly NotAMark Instance = new();
    }
}
