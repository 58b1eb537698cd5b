/*
 * Pairs an optional operator with optional role permissions; both default to null.
 */
namespace Garvora.Pos.Money;

public sealed record OperatorUiState(PinOperator? Operator = null, RolePermissions? Permissions = null);
