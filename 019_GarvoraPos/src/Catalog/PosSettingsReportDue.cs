/*
 * Carries the outcome of the report-due check: whether to report now and, if not, how many
 * milliseconds to wait.
 */
namespace Garvora.Pos.Catalog;

public readonly record struct PosSettingsReportDue(bool Due, long? WaitMs);
