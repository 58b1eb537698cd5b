/*
 * Declares the receipt and refund vocabulary: a disposable receipts database that returns raw
 * rows, and enums for contact kinds, payment methods, periods, send channels and errors, receipt
 * types, refund modes and states, standalone receipts, and stored-value refund blocks.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Garvora.Pos.Money;

/// <summary>
/// Rows returns each result row as a list of object values. Because the interface extends
/// IDisposable, whoever obtains an instance should dispose it.
/// </summary>
public interface IReceiptsDb : IDisposable
{
    IReadOnlyList<IReadOnlyList<object>> Rows(string sql);
}

public enum ReceiptContactKind { Email, Phone }

public enum ReceiptPayMethod { Cash, Card, Other, GiftCard, Debt }

public enum ReceiptPeriod { All, Today, Yesterday, Week, Month, Custom }

public enum ReceiptSendChannel { Email, Sms, Link }

public enum ReceiptSendError
{
    InvalidEmail,
    InvalidPhone,
    SendLimit,
    SmsUnavailable,
    NoPublicLink,
    ReceiptNotFound,
    Forbidden,
    Failed,
}

public enum ReceiptType { Sale, Refund, Prepayment }

public enum RefundMode { Refund, Exchange }

/// <summary>
/// None is member zero, so an unset RefundState means nothing has been refunded.
/// </summary>
public enum RefundState { None, Partial, Full }

public enum StandaloneReceiptKind { DebtRepayment, GiftCardSale, OrderAdvance, MembershipSale, FolioSettle }

public enum StoredValueRefundBlock { Load, Offline, Exchange }
