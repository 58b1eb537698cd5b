using System.Text.Json.Nodes;
using Garvora.Core.Json;

namespace Garvora.Core.Models;

/// <summary>The order this one was merged into.</summary>
public sealed record OrderMergedInto : WireModel
{
    /// <summary>The order that absorbed this one.</summary>
    public string? OrderId { get; set; }
    /// <summary>That order's number.</summary>
    public JsonNode? OrderNumber { get; set; }
    /// <summary>Where the two orders were merged.</summary>
    public string? TableLabel { get; set; }
}
