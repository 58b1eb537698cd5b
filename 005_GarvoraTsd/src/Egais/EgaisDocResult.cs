/*
 * Holds a submitted document's identifiers and its queued and duplicate flags.
 */
namespace Garvora.Tsd.Egais;

public sealed record EgaisDocResult(
    bool Queued,
    string DocType,
    string Identity,
    string TransportId,
    bool Duplicate);
