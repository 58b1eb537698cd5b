namespace Garvora.Platform.Resources;

/// <summary>
/// Часы и ожидание для сэмплера ресурсов.
/// </summary>
public interface IResourceSamplerClock
{
    /// <summary>
    /// Both clocks count milliseconds as long. Wait's timeoutMs uses the same unit.
    /// </summary>
    long NowMs { get; }
    long WallMs { get; }
    /// <summary>Индекс сработавшего handle'а или <see cref="System.Threading.WaitHandle.WaitTimeout"/> по таймауту.</summary>
    int Wait(System.Threading.WaitHandle[] handles, long timeoutMs);
}
