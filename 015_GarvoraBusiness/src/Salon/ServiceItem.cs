using System.Text.Json.Nodes;
using Garvora.Business.Data;

namespace Garvora.Business.Salon;

/// <summary>A salon service with id, name and optional price.</summary>
public sealed record ServiceItem(string Id, string Name, double? Price = null)
{
    /// <summary>Field order: id, name, price.</summary>
    internal static ServiceItem Parse(JsonObject s) => new(
        Wire.Str(s, "id") ?? "",
        Wire.Str(s, "name") ?? "",
        Wire.Dbl(s, "price"));
}
