namespace Garvora.Business.Yc;

/// <summary>Чтение, запись и удаление документов по ключу.</summary>
public interface IYcDocIo
{
    /// <summary>Читает документ по ключу.</summary>
    Task<YcDoc> ReadAsync(string key, CancellationToken ct = default);

    /// <summary>Пишет документ; запись можно обусловить версией или отсутствием документа.</summary>
    Task WriteAsync(string key, string body, string? ifMatch = null, bool ifAbsent = false, CancellationToken ct = default);

    /// <summary>
    /// Deletion takes no version condition, unlike WriteAsync.
    /// </summary>
    Task DeleteAsync(string key, CancellationToken ct = default);
}
