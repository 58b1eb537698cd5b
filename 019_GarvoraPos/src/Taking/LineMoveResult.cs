/*
 * A line move yields either an Ok carrying its plan or a Failed carrying its error.
 */
using Garvora.Orders;

namespace Garvora.Pos.Taking;

/// <summary>라인 이동 결과.</summary>
public abstract record LineMoveResult
{
    public sealed record Ok(LineMovePlan Plan) : LineMoveResult;
    public sealed record Failed(LineMoveError Error) : LineMoveResult;
    /// <summary>
    /// The private constructor keeps Ok and Failed the only possible cases.
    /// </summary>
    private LineMoveResult() { }
}
