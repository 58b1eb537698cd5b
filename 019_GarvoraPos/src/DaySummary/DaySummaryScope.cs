/*
 * Declares DaySummaryScope; Mine is member zero and so the default.
 */
namespace Garvora.Pos.DaySummary;

public enum DaySummaryScope { Mine, Location }
