using Garvora.Pos.Money;

namespace Garvora.Pos.Controller;

/// <summary>
/// Remboursement sans ticket — <see cref="InMemoryPosController"/> (T-159) :
/// formulaire + approbation + trace d'audit (§7.3 #14, 0 PII).
/// <paramref name="RiskDetail"/> : mention du palier à risque estimé (SRS §6.1).
/// </summary>
public sealed record NoReceiptRefundRequest(
    string LocationId,
    string? ShiftId,
    NoReceiptRefundForm Form,
    ReceiptAudit Audit,
    ReceiptApproval Approval,
    string? RiskDetail);
