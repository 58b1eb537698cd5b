namespace Garvora.Business.Analytics;

/// <summary>
/// Чтение объекта хранилища по корзине и ключу.
/// </summary>
public delegate Task<byte[]> DbObjectReader(string bucket, string key, CancellationToken ct);
