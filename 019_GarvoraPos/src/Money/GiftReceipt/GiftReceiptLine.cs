namespace Garvora.Pos.Money.GiftReceipt;
/// <summary>한 항목 출력 라인: `Idx`=인덱스, `Name`=이름, `Options`=옵션 라벨 텍스트, `Qty`=개수.</summary>
public sealed record GiftReceiptLine(int Idx, string Name, string Options, double Qty);
