/*
 * Pairs a table record with non-nullable id, name, location and service-fee settings with a wire
 * entry whose fields, including a type string, may all be null.
 */
using Garvora.Core.Json;

namespace Garvora.Orders.Hall;

/// <summary>
/// Стол зала (`waiter.py:_build_tables_cache`).
/// </summary>
public sealed record TableCode : IEquatable<TableCode>
{
    /// <summary>
    /// Fee settings default to disabled, type "percentage" and value 0 when the caller omits them.
    /// </summary>
    public TableCode(string Id, string Name, string LocationId,
                     bool ServiceFeeEnabled = false, string ServiceFeeType = "percentage",
                     double ServiceFeeValue = 0)
    { this.Id = Id; this.Name = Name; this.LocationId = LocationId;
      this.ServiceFeeEnabled = ServiceFeeEnabled; this.ServiceFeeType = ServiceFeeType;
      this.ServiceFeeValue = ServiceFeeValue; }

    /// <summary>
    /// Record equality compares all six properties, so two tables with the same Id but different
    /// fee settings are unequal.
    /// </summary>
    public string Id { get; init; }
    public string Name { get; init; }
    public string LocationId { get; init; }

    // Сервисный сбор стола: включён ли, тип (по умолчанию percentage) и значение.
    public bool ServiceFeeEnabled { get; init; }
    public string ServiceFeeType { get; init; }
    public double ServiceFeeValue { get; init; }

    /// <summary>
    /// Yields all six properties in constructor order, so a positional pattern like var (id, name,
    /// loc, on, type, value) = table works.
    /// </summary>
    public void Deconstruct(out string Id, out string Name, out string LocationId,
                            out bool ServiceFeeEnabled, out string ServiceFeeType, out double ServiceFeeValue)
    {
        Id = this.Id; Name = this.Name; LocationId = this.LocationId;
        ServiceFeeEnabled = this.ServiceFeeEnabled; ServiceFeeType = this.ServiceFeeType;
        ServiceFeeValue = this.ServiceFeeValue;
    }
}

public sealed record class CodeEntry : WireModel
{
    public string? Name { get; set; }
    public string? LocationId { get; set; }
    public string? Type { get; set; }

    // Поля сервисного сбора; null — сервер их не прислал.
    public bool? ServiceFeeEnabled { get; set; }
    public string? ServiceFeeType { get; set; }
    public double? ServiceFeeValue { get; set; }
}
