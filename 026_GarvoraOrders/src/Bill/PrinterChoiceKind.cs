namespace Garvora.Orders.Bill;

/// <summary>The kind of a section in the precheck printer picker: the receipt device, a printer group, or the other printers.</summary>
public enum PrinterChoiceKind { Device, Group, All }
