/*
 * Describes one reservation by its id, estimated bytes, required flag and generation, all fixed at
 * construction.
 */
namespace Garvora.Core.Resources;

public sealed class DecodeReservation
{
    internal DecodeReservation(long id, long estimateBytes, bool required, long generation)
    {
        Id = id;
        EstimateBytes = estimateBytes;
        Required = required;
        Generation = generation;
    }

    public long Id { get; }
    public long EstimateBytes { get; }
    public bool Required { get; }
    public long Generation { get; }
    /// <summary>
    /// Only code in this assembly can read or mark this closed state.
    /// </summary>
    internal bool Closed { get; set; }
}
