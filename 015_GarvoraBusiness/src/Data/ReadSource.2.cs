namespace Garvora.Business.Data;

/// <summary>Источник значения: кэш или сеть.</summary>
public enum ReadSource
{
    /// <summary>Значение дал кэш.</summary>
    Cache,

    /// <summary>Значение дала сеть.</summary>
    Network,
}
