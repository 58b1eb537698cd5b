using Garvora.Core.Config;

namespace Garvora.Auth.Tokens;

/// <summary>
/// Wire-имя контура, в котором породили токены (ADR-052): поле сессии <c>circuit</c>; legacy-сессия без поля = AWS.
/// </summary>
public static class CircuitWire
{
    /// <summary>Wire-имя контура AWS.</summary>
    public const string Aws = "aws";

    /// <summary>Wire-имя контура YC.</summary>
    public const string Yc = "yc";

    /// <summary>
    /// Wire-имя контура: <see cref="Yc"/> для YC, иначе <see cref="Aws"/>.
    /// </summary>
    public static string Of(BrandCircuit circuit) => circuit == BrandCircuit.Yc ? Yc : Aws;

    /// <summary>
    /// Неизвестное/отсутствующее = AWS: обратная совместимость legacy-сессий.
    /// Разбирает строковое значение контура; возвращает <see cref="BrandCircuit.Aws"/> для неизвестных или отсутствующих значений.
    /// </summary>
    public static BrandCircuit Parse(string? value)
        => string.Equals(value?.Trim(), Yc, StringComparison.OrdinalIgnoreCase) ? BrandCircuit.Yc : BrandCircuit.Aws;

    /// <summary>
    /// Противоположный контур.
    /// </summary>
    public static BrandCircuit Other(BrandCircuit circuit)
        => circuit == BrandCircuit.Aws ? BrandCircuit.Yc : BrandCircuit.Aws;
}
