namespace Garvora.Orders.Pay;

/// <summary>Step states after successful completion of remote terminal. </summary>
public enum RemoteReceiptStep { Paid, ReceiptRecorded, ReceiptFailed }
