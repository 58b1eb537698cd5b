using System.Net.WebSockets;
using Garvora.Core.Net;
using Garvora.Core.Support;

namespace Garvora.Core.Storage;

/// <summary>
/// Классификация неудачи чтения из хранилища: объекта нет, доступ запрещён, нет сети
/// или прочий сбой. Чистая функция без состояния.
/// </summary>
public static class StorageReadFailures
{
    /// <summary>
    /// Вид неудачи чтения. Типизированные ошибки обоих хранилищ (GarvoraCoreException и
    /// S3WriteError) разбираются по виду и HTTP-статусу; текст ошибки проверяется только
    /// после них и после признака отсутствия сети.
    /// </summary>
    public static StorageReadFailure Classify(Exception error)
    {
        // Case order matters: the specific Kind and Status patterns must come before the bare
        // GarvoraCoreException and S3WriteError cases, which would otherwise catch them first.
        switch (error)
        {
            case GarvoraCoreException { Kind: CoreErrorKind.NotFound }:
                return StorageReadFailure.NotFound;
            case GarvoraCoreException { Kind: CoreErrorKind.NotAuthenticated or CoreErrorKind.InvalidToken }:
                return StorageReadFailure.Denied;
            case GarvoraCoreException { Kind: CoreErrorKind.Http } http:
                // 404 maps to NotFound, 401 or 403 to Denied, and any other status, such as 500,
                // to Failed.
                return http.StatusCode == 404 ? StorageReadFailure.NotFound
                    : http.StatusCode is 401 or 403 ? StorageReadFailure.Denied
                    : StorageReadFailure.Failed;
            case GarvoraCoreException:
                return StorageReadFailure.Failed;
            case S3WriteError { Status: 404 } or S3WriteError { Code: "NoSuchKey" }:
                return StorageReadFailure.NotFound;
            case S3WriteError { Status: 401 or 403 }:
                return StorageReadFailure.Denied;
            case S3WriteError:
                return StorageReadFailure.Failed;
            case WebSocketException:
                return StorageReadFailure.Failed;
        }
        // This check runs before the text checks, so an offline error whose text mentions
        // AccessDenied still reports Offline.
        if (GarvoraHttpClient.IsOffline(error)) return StorageReadFailure.Offline;

        // ToString also includes inner exceptions, so markers inside wrapped errors match as well.
        var text = error.ToString();
        // Признаки в тексте ошибки обоих хранилищ.
        if (text.Contains("NoSuchKey", StringComparison.Ordinal) ||
            text.Contains("keyNotFound", StringComparison.Ordinal))
            return StorageReadFailure.NotFound;
        if (text.Contains("AccessDenied", StringComparison.Ordinal) ||
            text.Contains("accessDenied", StringComparison.Ordinal))
            return StorageReadFailure.Denied;
        return StorageReadFailure.Failed;
    }
}
