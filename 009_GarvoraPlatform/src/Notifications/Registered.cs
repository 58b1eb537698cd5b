using Garvora.Core.Net;
using Garvora.Core.Support;

namespace Garvora.Platform.Notifications;

/// <summary>
/// Запись о текущей регистрации: в какой раз у этой установки появился токен
/// с таким Identity, какой именно был отправлен и когда.
/// </summary>
public sealed record Registered(
    string Identity, string OwnerId, string InstallationId,
    string Surface, string Provider, string Token, long AtMs)
{
}
