using System.Collections.Generic;
using System.Text.Json.Nodes;
using Garvora.Business.Data;

namespace Garvora.Business.Salon;

/// <summary>A salon specialist.</summary>
/// <remarks>
/// Field order: id, name, color, active, linkedStaffSub, serviceIds.
/// </remarks>
public sealed record SalonSpecialist(
    string Id = "",
    string Name = "",
    string? Color = null,
    bool? Active = true,
    string? LinkedStaffSub = null,
    IReadOnlyList<string>? ServiceIds = null)
{
    /// <summary>Active defaults true when absent (for list filtering).</summary>
    public bool IsActive => Active != false;

    /// <summary>Field order: id, name, color, active, linkedStaffSub, serviceIds.</summary>
    internal static SalonSpecialist Parse(JsonObject o) => new(
        Wire.Str(o, "id") ?? "",
        Wire.Str(o, "name") ?? "",
        Wire.Str(o, "color"),
        o.ContainsKey("active") ? Wire.BoolN(o, "active") : true,
        Wire.Str(o, "linkedStaffSub"),
        o["serviceIds"] is JsonArray ? Wire.StrList(o, "serviceIds") : null);

    /// <summary>Serializes in key order. Null values are written as JSON <c>null</c>.</summary>
    internal JsonObject ToJson() => new()
    {
        ["id"] = Id,
        ["name"] = Name,
        ["color"] = Color,
        ["active"] = Active,
        ["linkedStaffSub"] = LinkedStaffSub,
        ["serviceIds"] = ServiceIds is null ? null : Wire.StrArr(ServiceIds),
    };

    /// <summary>Compares the service ids by content rather than by reference.</summary>
    public bool Equals(SalonSpecialist? other) =>
        other is not null
        && Id == other.Id
        && Name == other.Name
        && Color == other.Color
        && Active == other.Active
        && LinkedStaffSub == other.LinkedStaffSub
        && Wire.SameList(ServiceIds, other.ServiceIds);

    /// <summary>
    /// Hashes only four fields because the custom Equals compares ServiceIds by content; records
    /// that are equal then still produce equal hashes, and records differing only in LinkedStaffSub
    /// or ServiceIds simply share a hash.
    /// </summary>
    public override int GetHashCode() => System.HashCode.Combine(Id, Name, Color, Active);
}
