namespace Garvora.Pos.Display;

/// <summary>
/// 손님 화면 하나의 결정을 만드는 입력.
/// </summary>
/// <param name="Lines">데이터 카드가 그릴 명세서 줄.</param>
/// <param name="Ticket">구조화된 주문 명세서(<see cref="CustomerDisplay.TicketOf"/>) — <see cref="Lines"/>의 구조화된 대응.</param>
/// <param name="Frozen">결제 단계가 줄을 얼린 상태.</param>
/// <param name="PaymentSent">결제 정보를 보냈는지.</param>
/// <param name="Site">사이트의 손님 화면 선언(<see cref="CustomerScreenSiteSource"/>). 없으면 <c>null</c>.</param>
/// <param name="WorkspaceId">활성 작업 공간 id — <c>null</c>이면 모른다.</param>
/// <param name="PlaceName">업장 이름.</param>
/// <param name="Locale">손님 화면 문구의 언어.</param>
/// <param name="PayQr">결제 QR 블록(<see cref="CustomerScreenPayQr"/>). 없으면 <c>null</c>.</param>
/// <param name="Change">받은 돈·거스름돈 블록(<see cref="CustomerScreenChange"/>). 없으면 <c>null</c>.</param>
/// <param name="LogoUrl">로고 URL. 없으면 <c>null</c>.</param>
public sealed record CustomerScreenInput(
    IReadOnlyList<string> Lines,
    CustomerScreenTicket? Ticket = null,
    bool Frozen = false,
    bool PaymentSent = false,
    CustomerScreenSiteSource? Site = null,
    string? WorkspaceId = null,
    string? PlaceName = null,
    string? Locale = null,
    CustomerScreenPayQr? PayQr = null,
    CustomerScreenChange? Change = null,
    string? LogoUrl = null)
{
    /// <summary>대기 화면의 입력.</summary>
    public static CustomerScreenInput Idle { get; } = new([]);

    /// <summary>평문 명세서 줄에서 입력을 만든다 — 구조화된 명세서는 같은 줄에서 뽑아 붙인다(<see cref="CustomerDisplay.TicketOf"/>).</summary>
    public static CustomerScreenInput Of(
        IReadOnlyList<string> lines,
        bool frozen = false,
        bool paymentSent = false,
        CustomerScreenSiteSource? site = null,
        string? workspaceId = null,
        string? placeName = null,
        string? locale = null,
        CustomerScreenPayQr? payQr = null,
        CustomerScreenChange? change = null,
        string? logoUrl = null)
        => new(lines, CustomerDisplay.TicketOf(lines), frozen, paymentSent, site, workspaceId, placeName, locale, payQr, change, logoUrl);

    /// <summary>정산 금액에서 받은 돈·거스름돈 블록을 만든다 — 받은 돈이 없거나 거스름돈이 0 이하면 <c>null</c>.
    /// 표시 형식은 호출부가 넘기는 <paramref name="format"/>에 둔다.</summary>
    public static CustomerScreenChange? ChangeOf(double? received, double change, Func<double, string> format,
        string receivedLabel, string changeTemplate)
        => received is not { } amount || change <= 0 ? null
           : new(new(receivedLabel, format(amount)),
                 new(CustomerScreenChange.LabelOf(changeTemplate), format(change)));
}
