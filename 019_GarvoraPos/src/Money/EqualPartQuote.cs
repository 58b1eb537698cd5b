using Garvora.Pos.Taking;
namespace Garvora.Pos.Money;
/// <summary>
/// 等分第 N 份的结果。
/// 成功壳是 <see cref="Ready"/> 或 <see cref="WholeRemainder"/>，无效时为 <see cref="Nothing"/>。
/// 失败壳是 <see cref="Blocked"/>（协议档）或 <see cref="Refused"/>（等分自有档）。
/// </summary>
public abstract record EqualPartQuote
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so these five cases are the
    /// whole set a caller must handle when switching on a quote.
    /// </summary>
    private EqualPartQuote() { }

    /// <summary>可点的等分份：算式 + 桌码计划。</summary>
    public sealed record Ready(EqualSplit.Share Share, GuestCheck.PartPlan Plan) : EqualPartQuote;

    /// <summary>可点的「本款整单结清」份。</summary>
    public sealed record WholeRemainder(EqualSplit.Share Share) : EqualPartQuote;

    /// <summary>N/M 无效。</summary>
    public sealed record Nothing() : EqualPartQuote;

    /// <summary>本单能点但运作上拦（协议档）。</summary>
    public sealed record Blocked(GuestPartGate.Reason Reason) : EqualPartQuote;

    /// <summary>等分自有拦。</summary>
    public sealed record Refused(string Text) : EqualPartQuote;
}
