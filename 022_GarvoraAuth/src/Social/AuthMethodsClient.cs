using Garvora.Auth.Net;
using Garvora.Core.Config;

namespace Garvora.Auth.Social;

/// <summary>
/// Fetches the sign-in methods for a channel; it returns null instead of throwing unless the caller
/// cancelled.
/// </summary>
public static class AuthMethodsClient
{
    /// <summary>Канал входа Windows-клиента: значение query-параметра <c>channel</c>.
    /// На <c>422</c> для него запрос повторяется (см. <see cref="FetchAsync"/>).</summary>
    public const string WindowsChannel = "windows";

    /// <summary>
    /// <c>GET /auth/methods?channel=&lt;channel&gt;</c> — сервер возвращает доступные способы входа канала.
    /// Если сервер ответил <c>422</c> на канал <c>windows</c> или на запрос с <c>app</c>, второй запрос
    /// идёт с <c>channel=web</c>. <c>null</c>: ответ не 200, эндпоинт недоступен или таймаут.
    /// </summary>
    /// <param name="app">Необязательный параметр <c>app</c> запроса.</param>
    public static async Task<AuthMethods?> FetchAsync(
        BrandInfo brand, string channel, AuthHttp http, string? baseUrl = null, CancellationToken ct = default,
        string? app = null)
    {
        try
        {
            // Trimming the slash keeps the base from producing a double slash before /auth.
            var root = (baseUrl ?? brand.ApiBase).TrimEnd('/');
            var url = $"{root}/auth/methods?channel={Uri.EscapeDataString(channel)}";
            if (!string.IsNullOrWhiteSpace(app)) url = $"{url}&app={Uri.EscapeDataString(app)}";
            // Короткий таймаут: список способов ждём не дольше 8 с.
            var replyOrError = await http.GetAsync(
                url, token: null, ct, TimeSpan.FromSeconds(8)).ConfigureAwait(false);
            // Сервер не принял канал — повторяем запрос как web.
            if (replyOrError.Status == 422 && (channel == WindowsChannel || app is not null))
                replyOrError = await http.GetAsync(
                    $"{root}/auth/methods?channel=web", token: null, ct,
                    TimeSpan.FromSeconds(8)).ConfigureAwait(false);
            // A 200 after the web retry is used the same way as a first-try 200.
            var reply = replyOrError.Status is 200 ? replyOrError : null;
            return reply is { Status: 200 } ? AuthMethods.Parse(reply.Json) : null;
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // Сбой сети или разбора — способов нет.
            return null;
        }
    }
}
