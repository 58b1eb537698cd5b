using Garvora.Core.Models;

namespace Garvora.Core.Signal;

/// <summary>Durable admission into the one local command ledger.</summary>
public interface ISignalCommandSink
{
    /// <summary>
    /// Completion means ledger admission, not remote delivery.
    /// </summary>
    Task<SignalResult> SubmitAsync(SignalCommand command, CancellationToken ct = default);
}
