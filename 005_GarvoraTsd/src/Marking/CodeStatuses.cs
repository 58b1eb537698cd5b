namespace Garvora.Tsd.Marking;

using static MarkingTextKeys;

/// <summary>
/// Состояния кода маркировки. Состав держится здесь, чтобы TSD-экран окрашивал коды без хода в сеть.
/// </summary>
public static class CodeStatuses
{
    /// <summary>Ждёт сверки с документом.</summary>
    public const string Expected = "expected";

    /// <summary>Есть в документе, принят.</summary>
    public const string InStock = "in_stock";

    /// <summary>Посторонний код: не совпал с документом.</summary>
    public const string Mismatch = "mismatch";

    /// <summary>Код принят на склад.</summary>
    public static bool Accepted(string st) => st == InStock || st == Mismatch;

    /// <summary>Любой иной непустой статус, кроме ожидания и принятых.</summary>
    public static bool Retired(string st) => st is not (null or "" or Expected) && !Accepted(st);
}
