/*
 * Value snapshot of budget byte counts, entry count and generation.
 */
namespace Garvora.Core.Resources;

public readonly record struct DecodedBudgetUsage(
    long BudgetBytes,
    long ResidentBytes,
    long PinnedBytes,
    long InflightBytes,
    int Entries,
    long Generation
);
