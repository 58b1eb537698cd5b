/*
 * Converts FloorPlanFile to and from JSON. Reading parses the reader's current value into a
 * JsonNode and passes it to FloorPlanParser.FromNode. Writing emits version, updatedAt when
 * present, a locations object keyed as in the file, and then any unknown top-level fields written
 * back unchanged after locations.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Garvora.Orders.Hall;

/// Чтение делегирует FloorPlanParser (коэрция полей, неизвестные ключи как есть); запись — по схеме v2.
public sealed class FloorPlanFileConverter : JsonConverter<FloorPlanFile>
{
    public override FloorPlanFile Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => FloorPlanParser.FromNode(JsonNode.Parse(ref reader));

    public override void Write(Utf8JsonWriter writer, FloorPlanFile value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteNumber("version", value.Version);
        if (value.UpdatedAt is not null) writer.WriteString("updatedAt", value.UpdatedAt);

        writer.WritePropertyName("locations");
        writer.WriteStartObject();
        foreach (var (key, plan) in value.Locations)
        {
            writer.WritePropertyName(key);
            // Each plan goes through the serializer with the same options, so converters
            // registered there for LocationFloorPlan apply.
            JsonSerializer.Serialize(writer, plan, options);
        }
        writer.WriteEndObject();

        if (value.UnknownFields is { } unknown)
        {
            foreach (var (k, v) in unknown)
            {
                writer.WritePropertyName(k);
                v.WriteTo(writer);
            }
        }
        writer.WriteEndObject();
    }
}
