/*
 * Value records: a scope of five identifiers, and one remembered choice with its update time and
 * shift.
 */
namespace Garvora.Pos.Controller;

public sealed record PosChoiceScope(string AccountId, string LocationId, string InstallationId,
    string WorkspaceId, string OperatorId);

public sealed record PosChoiceMemoryRecord(string ValueId, string UpdatedAt, string ShiftId);
