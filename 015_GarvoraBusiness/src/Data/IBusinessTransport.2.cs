using System.Net.Http;

namespace Garvora.Business.Data;

/// <summary>
/// Транспорт данных бизнеса — общий контракт; каждая платформа обеспечивает свою реализацию.
/// </summary>
public interface IBusinessTransport
{
    /// <summary>Запись объекта в хранилище.</summary>
    Task PutBytesAsync(string bucket, string key, byte[] bytes, string contentType, CancellationToken ct = default);

    /// <summary>Чтение открытого объекта по его URL.</summary>
    Task<byte[]> GetPublicBytesAsync(string url, CancellationToken ct = default);

    /// <summary>Отправка JSON методом POST с токеном; возвращает тело ответа.</summary>
    Task<string> PostJsonAsync(string url, string json, string bearer, CancellationToken ct = default);

    /// <summary>
    /// Обращение с любым методом; код и тело ответа возвращаются значением, разбор — на вызывателе.
    /// </summary>
    Task<ApiResponse> SendAsync(HttpMethod method, string url, string? json, string? bearer, CancellationToken ct = default);
}
