using System.Text.Json.Nodes;

namespace Garvora.Core.Signal;

/// <summary>
/// A signal as a caller writes it.
///
/// <para><paramref name="Type"/> is symbolic — <c>"queue.jump"</c>, not the backend's code.</para>
/// </summary>
/// <param name="Target">Who receives the signal.</param>
/// <param name="Type">The symbolic signal type.</param>
/// <param name="Payload">The signal's payload.</param>
/// <param name="Entity"><c>entity</c>, when the signal names one.</param>
/// <param name="LocationId">The location the signal concerns, when it names one.</param>
public sealed record SignalCommand(
    SignalTarget            Target,
    string                  Type,
    JsonObject              Payload,
    string?                 Entity     = null,
    string?                 LocationId = null);
