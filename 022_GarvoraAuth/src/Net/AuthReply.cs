using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Auth.Net;

/// <summary>Ответ HTTP: статус, тело и заголовки.</summary>
public sealed record AuthReply(int Status, byte[] Body, IReadOnlyDictionary<string, string> Headers)
{
    /// <summary>Статус 2xx.</summary>
    public bool IsSuccess => Status >= 200 && Status < 300;

    /// <summary>Тело как текст UTF-8.</summary>
    public string Text => Encoding.UTF8.GetString(Body);

    /// <summary>Значение заголовка или <c>null</c>.</summary>
    public string? Header(string name) =>
        Headers.TryGetValue(name, out var value) ? value : null;

    /// <summary>Версия протокола ответа.</summary>
    public Version? HttpVersion { get; init; }

    /// <summary>Тело как JSON-объект; пустое, массив или не-JSON — <c>null</c>.</summary>
    public JsonObject? Json
    {
        get
        {
            // An empty body, an array and malformed JSON all give null, so callers cannot tell
            // them apart.
            if (Body.Length == 0) return null;
            // Parsed straight from the bytes, without decoding through Text, and parsed again on
            // each access.
            try { return JsonNode.Parse((ReadOnlySpan<byte>)Body) as JsonObject; }
            catch (JsonException) { return null; }
        }
    }
}
