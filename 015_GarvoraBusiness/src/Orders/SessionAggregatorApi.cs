/*
 * Sends aggregator order actions as one POST through the session client and tracks per-order press
 * state around each send. RunAsync marks the order pending, sends once, then records either the
 * applied status (with its time and the prior status) or a classified failure. The request is kept
 * for RetryAsync only when that failure is retryable. All state sits in one dictionary keyed by
 * order id, and every edit and Clear raise Changed.
 */
using Garvora.Business.Data;
using System.Net.Http;

namespace Garvora.Business.Orders;

/// The application-level call: `POST /admin/integrations/{source}/order-action`
/// through the session's API client.
public sealed class SessionAggregatorApi(BusinessEnv env) : IAggregatorApi
{
    /// <summary>
    /// Path and body come from AggregatorActions, so accept clamps prep minutes to 1…240 and reject
    /// trims the reason to 300 characters before sending.
    /// </summary>
    public Task<ApiResponse> SendAsync(AggregatorRequest r, CancellationToken ct = default) =>
        env.ApiAsync(HttpMethod.Post, AggregatorActions.Path(r.Channel), AggregatorActions.Body(r), ct);
}

/// The press path — and the rules the screen must follow.
///
/// One press = one POST, no automatic retry: a second press while one is
/// outstanding returns null, and every failure keeps the card pressable.
public sealed class AggregatorActionsController(IAggregatorApi api, Func<long> clock)
{
    readonly Dictionary<string, AggregatorOrderState> _states = new();

    /// Raised after every state change.
    public event Action? Changed;

    public AggregatorOrderState? StateOf(string orderId) => _states.GetValueOrDefault(orderId);

    void Edit(string id, Func<AggregatorOrderState, AggregatorOrderState> f)
    {
        // A missing entry starts as an all-empty state with AppliedAtMs 0.
        _states[id] = f(_states.GetValueOrDefault(id) ?? new AggregatorOrderState(null, null, null, null, 0, false, null, null, null, null, null));
        Changed?.Invoke();
    }

    public async Task<AggregatorFailure?> RunAsync(AggregatorRequest r, string? statusBefore,
        Action<string?>? onApplied = null, Action<AggregatorFailure>? onFailed = null)
    {
        var id = r.OrderId;
        // A second press while one is outstanding sends nothing and returns null, the same value a
        // success returns.
        if (_states.GetValueOrDefault(id)?.Pending is not null) return null; // serial, not disabled
        // Starting a press wipes any earlier failure, so the old error disappears while this one
        // is in flight.
        Edit(id, s => s with { Pending = r.Action, Failure = null, FailedAction = null, FailureDetail = null, Retry = null, FailedFrom = null });

        ApiResponse reply;
        try
        {
            reply = await api.SendAsync(r);
        }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or TaskCanceledException or IOException)
        {
            // Network errors, timeouts and cancellations become status 0, which FailureOf maps to
            // Offline, a retryable failure.
            reply = new ApiResponse(0, "");
        }

        if (reply.Ok)
        {
            string? st = null;
            if (BusinessEnv.ParseObject(reply.Body)?["status"] is System.Text.Json.Nodes.JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String)
                st = v.GetValue<string>();
            // For example, an accept whose reply has no status gives "in_progress", while
            // confirm-preorder gives null and keeps the earlier applied status, before-status and
            // timestamp.
            st = AggregatorActions.StatusAfter(r.Action, st);
            Edit(id, s => s with
            {
                Pending = null,
                Applied = r.Action,
                AppliedStatus = st ?? s.AppliedStatus,
                StatusBefore = st is not null ? statusBefore : s.StatusBefore,
                AppliedAtMs = st is not null ? clock() : s.AppliedAtMs,
                PreOrderConfirmed = s.PreOrderConfirmed || r.Action == AggregatorAction.ConfirmPreorder,
            });
            onApplied?.Invoke(st);
            return null;
        }

        var f = AggregatorActions.FailureOf(reply);
        var (code, msg) = AggregatorActions.ErrorOf(reply);
        // The server message is preferred, and a synthesized code such as "http_404" is never
        // shown.
        var shown = msg ?? (code.StartsWith("http_", StringComparison.Ordinal) ? null : code);
        // FailedFrom keeps statusBefore so VisibleFailure can hide this failure once the canonical
        // status moves on.
        Edit(id, s => s with
        {
            Pending = null,
            Failure = f,
            FailedAction = r.Action,
            FailureDetail = f is AggregatorFailure.Platform or AggregatorFailure.NotConnected or AggregatorFailure.OwnerOnly or AggregatorFailure.Forbidden ? shown : null,
            Retry = AggregatorActions.Retryable(f) ? r : null,
            FailedFrom = statusBefore,
        });
        onFailed?.Invoke(f);
        return f;
    }

    /// Retry re-POSTs the byte-identical body — offered only for retryable failures.
    public Task<AggregatorFailure?> RetryAsync(string orderId, string? statusBefore,
        Action<string?>? onApplied = null, Action<AggregatorFailure>? onFailed = null)
    {
        // Only retryable failures stored a request; otherwise nothing is sent and null comes back.
        var r = StateOf(orderId)?.Retry;
        return r is null ? Task.FromResult<AggregatorFailure?>(null) : RunAsync(r, statusBefore, onApplied, onFailed);
    }

    /// <summary>
    /// Pending and applied fields survive a dismissal.
    /// </summary>
    public void DismissFailure(string orderId) => Edit(orderId, s => s with
    {
        Failure = null, FailedAction = null, FailureDetail = null, Retry = null, FailedFrom = null,
    });

    public void Clear()
    {
        _states.Clear();
        Changed?.Invoke();
    }
}
