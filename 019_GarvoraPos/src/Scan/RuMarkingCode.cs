namespace Garvora.Pos.Scan;

/// <summary>Код маркировки: исходная строка и (если разобраны) GTIN, серийный номер и криптохвост.</summary>
public sealed record RuMarkingCode(string Raw, string? Gtin = null, string? Serial = null, string? CryptoTail = null);
