namespace Garvora.Pos.Money;

/// <summary>X-report or cashier Z-report / shift close.</summary>
public enum ReportKind { X, Z }
