using System.Text.Json;

namespace Garvora.UiPersonalization
{
    /// <summary>Персональные настройки окон: ревизия, автор записи, версии, пресет и переопределения.</summary>
    public sealed record WindowEnvelope(
        int Rev,
        string WriterActorId,
        string WriterDeviceId,
        string SpecVersion,
        string? BaselineVersion,
        string Preset,
        Dictionary<string, object?> Overrides);
}
