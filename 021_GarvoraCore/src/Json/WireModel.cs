using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garvora.Core.Json;

/// <summary>
/// Base record of the wire models. Fields a model does not declare are kept in
/// <see cref="UnknownFields"/> on read and written back on write, so a model read and written
/// again loses nothing the server sent.
/// </summary>
public abstract record WireModel
{
    /// <summary>Wire fields without a typed member; null when there were none.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownFields { get; set; }
}
