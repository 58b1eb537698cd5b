using System.Collections.Generic;
using Garvora.Orders;

namespace Garvora.Pos.Money.GiftReceipt;

/// <summary>영수증 상단 양식 라벨. 호출하는 쪽이 번역 값을 채워 전달한다.</summary>
public sealed record GiftReceiptPrintLabels(
    string TitleGift,
    string TitleExchange,
    string ReceiptNumber,
    string Date,
    string ExchangeUntil,
    string Code,
    string Notice,
    string Hint);

/// <summary>선물/교환 영수증 인쇄에 필요한 전체 입력. 열 폭 기본값은 42.</summary>
public sealed record GiftReceiptPrintData(
    GiftReceiptKind Kind,
    string LocationName,
    Receipt Receipt,
    IReadOnlyList<GiftReceiptLine> Lines,
    int? ExchangeDays,
    GiftReceiptPrintLabels Labels,
    string DateText,
    int Width = 42);
