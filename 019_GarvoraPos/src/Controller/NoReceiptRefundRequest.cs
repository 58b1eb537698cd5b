using Garvora.Pos.Money;

namespace Garvora.Pos.Controller;

/// <summary>
/// Remboursement sans ticket — <see cref="InMemoryPosController"/> :
/// formulaire + approbation + trace d'audit (0 PII).
/// <paramref name="RiskDetail"/> : mention du palier à risque estimé.
/// </summary>
public sealed record NoReceiptRefundRequest(
    string LocationId,
    string? ShiftId,
    NoReceiptRefundForm Form,
    ReceiptAudit Audit,
    ReceiptApproval Approval,
    string? RiskDetail);
