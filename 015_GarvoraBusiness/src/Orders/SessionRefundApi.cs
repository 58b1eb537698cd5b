/*
 * Sends refund POSTs and loads the caller's refund right through BusinessEnv's session requests.
 * An owner gets Owner at once without a request. Anyone else is checked by reading /admin/staff/me
 * and matching the reply against the current sub.
 */
using Garvora.Business.Data;

namespace Garvora.Business.Orders;

/// <summary>
/// AIR/Refunds SessionRefundAPI — возврат и право через сессионный HTTP; владелец получает право Owner без запроса.
/// </summary>
public sealed class SessionRefundApi : IRefundApi
{
    private readonly BusinessEnv _env;
    private readonly Func<bool> _isOwner;
    private readonly Func<string> _mySub;

    public SessionRefundApi(BusinessEnv env, Func<bool> isOwner, Func<string> mySub)
    {
        _env = env;
        _isOwner = isOwner;
        _mySub = mySub;
    }

    public Task<ApiResponse> SendAsync(RefundRequest r,
        CancellationToken ct = default) =>
        _env.ApiAsync(HttpMethod.Post, Refunds.PathRefund,
            Refunds.Body(r), ct);

    public async Task<RefundRight> LoadRightAsync(CancellationToken ct = default)
    {
        // The owner check runs on each call, so a changed owner state takes effect without
        // rebuilding.
        if (_isOwner()) return RefundRight.Owner;
        ApiResponse r = await _env.ApiAsync(HttpMethod.Get, "/admin/staff/me", null, ct)
            .ConfigureAwait(false);
        // A failed request gives Unknown, not None.
        return r.Ok ? Refunds.RightFromStaffMe(r.Body, _mySub()) : RefundRight.Unknown;
    }
}
