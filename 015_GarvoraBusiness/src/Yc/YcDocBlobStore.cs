namespace Garvora.Business.Yc;

/// <summary>Содержимое объекта и его ETag.</summary>
public sealed record YcDoc(string Body, string ETag);

/// <summary>Условная запись S3 отклонена: ETag расходится или объект уже существует.</summary>
public sealed class YcPreconditionFailedException : Exception
{
    /// <summary>
    /// Key of the object whose conditional write the store rejected; read-only once the exception
    /// exists.
    /// </summary>
    public string Key { get; }

    public YcPreconditionFailedException(string key) : base($"yc: precondition failed for {key}") => Key = key;
}

/// <summary>Сервис подписи запросов не поддерживает условную запись по ключу.</summary>
public sealed class YcConditionUnsupportedException(string key) : Exception($"yc: условная запись {key} не поддержана сервисом подписи");
