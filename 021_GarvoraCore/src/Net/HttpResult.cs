/*
 * Holds one buffered HTTP response; Text decodes Body as UTF-8 on every read, and any 2xx status
 * counts as success.
 */
namespace Garvora.Core.Net;

public sealed record HttpResult(int StatusCode, byte[] Body, IReadOnlyDictionary<string, string> Headers)
{
    public bool IsSuccess => StatusCode is >= 200 and < 300;
    public string Text => System.Text.Encoding.UTF8.GetString(Body);
    public string? Header(string name) => Headers.TryGetValue(name, out var v) ? v : null;
}
