/*
 * Declares PosWritePoint, with 21 members numbered OrderSave=0 through Pairing=20, so the default
 * is OrderSave.
 */
namespace Garvora.Pos.Design.Session;

public enum PosWritePoint
{
    OrderSave,
    OrderSignal,
    Payment,
    Fiscal,
    Receipt,
    Refund,
    StoredValue,
    CashMovement,
    Shift,
    CashDrawer,
    Terminal,
    Print,
    Kitchen,
    OfflineQueue,
    CustomerDisplay,
    SettingsFile,
    Audit,
    Staff,
    Hall,
    StopList,
    Pairing,
}
