/*
 * Maps the HTTP status and body of a GET /scale/weight poll onto one of the nested ScaleRead
 * cases. PosWeighSession.OnRead uses only Weight versus anything else.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Scale;

// Scale reads — the GET /scale/weight verdict the weigh sheet polls.
public readonly record struct ScaleReading(int Grams, bool Stable);

public abstract record ScaleRead
{
    /// <summary>
    /// The private constructor limits subclasses to the nested records.
    /// </summary>
    private ScaleRead() { }

    public sealed record Weight(ScaleReading Reading) : ScaleRead;
    public sealed record NoScale(string Detail) : ScaleRead;
    public sealed record Failed(string Detail) : ScaleRead;
    public sealed record NoBridge(string Detail) : ScaleRead;

    /// <summary>
    /// 2xx with a finite grams value = weight; 404 = no scale;
    /// anything else a failure.
    /// </summary>
    public static ScaleRead FromHttp(int status, string body)
    {
        if (status is >= 200 and < 300)
        {
            try
            {
                // A 2xx whose body is not a JSON object with a finite numeric grams, including
                // unparseable JSON, falls through to Failed.
                if (JsonNode.Parse(body ?? "") is JsonObject o
                    && o["grams"] is JsonValue g && g.TryGetValue<double>(out var grams)
                    && double.IsFinite(grams))
                {
                    // Stable is false unless the body has a boolean stable set to true.
                    var stable = o["stable"] is JsonValue s
                        && s.TryGetValue<bool>(out var b) && b;
                    return new Weight(new ScaleReading(
                        (int)Math.Round(grams, MidpointRounding.AwayFromZero), stable));
                }
            }
            catch (JsonException) { }
            return new Failed("malformed /scale/weight response");
        }
        return status == 404
            ? new NoScale(Short(body))
            : new Failed($"HTTP {status}: {Short(body)}");
    }

    /// <summary>
    /// Truncates the body to its first 160 characters for the detail text, and turns null into an
    /// empty string.
    /// </summary>
    private static string Short(string? s) => s?.Length > 160 ? s[..160] : s ?? "";
}
