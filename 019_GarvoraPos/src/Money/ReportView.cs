namespace Garvora.Pos.Money;

/// What the shift views render — a stamped CashReport, its kind, and whether it is provisional.
public sealed record ReportView(CashReport Report, ReportKind Kind, bool Provisional = false);
