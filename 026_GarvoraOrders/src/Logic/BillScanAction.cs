namespace Garvora.Orders.Logic;
/// <summary>
/// What to do after scanning a bill from the orderbook QR scanner.
/// </summary>
public enum BillScanAction { NotFound, Closed, Current, Open, OfferMerge }
