using System.Collections.Generic;

namespace Garvora.Sync;

/// <summary>
/// One command with its envelope and payload ready for the wire.
/// The envelope's <c>local_temp_ids</c> carries aggregate UUIDs only
/// (<c>org</c> for a <c>create_org</c> envelope, <c>branch</c> for a <c>create_branch</c> envelope);
/// <see cref="ResolvedIds"/> lists <c>Person</c>s and <c>DayNote</c>s the payload references by their
/// pushed UUIDs so the dispatcher can rewrite Android's local-id-keyed reference fields before
/// posting (see <see cref="Json.CommandRecordDispatcher"/>).
/// </summary>
/// <param name="Record">The queued command record.</param>
/// <param name="ResolvedIds">Local-ID → UUID map for pushed referents.</param>
public sealed record OutgoingCommand(CommandRecord Record, IReadOnlyDictionary<string, string> ResolvedIds)
{
    /// <summary>Local operation ID of the queued command.</summary>
    public string OperationId => Record.OperationId;

    /// <summary>Serialized command envelope JSON.</summary>
    public string EnvelopeJson => Record.EnvelopeJson;

    /// <summary>Serialized command payload JSON.</summary>
    public string PayloadJson => Record.PayloadJson;
}
