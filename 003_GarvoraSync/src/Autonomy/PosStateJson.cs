/*
 * Holds one shared serializer configuration for POS state JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garvora.Sync.Autonomy
{
    internal static class PosStateJson
    {
        /// <summary>
        /// Web defaults use camelCase names, and Never also writes null properties.
        /// </summary>
        public static readonly JsonSerializerOptions Options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        };
    }
}
