namespace Garvora.Business.Orders;

using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Business.Data;

/// <summary>
/// Refund state per order (pending request, outcome, failure and what can be retried) and whether this account may refund online payments.
/// </summary>
public sealed class RefundController
{
    private IRefundApi _api;
    private System.Func<long> _clock;
    private readonly Dictionary<string, RefundOrderState> _states = new();

    public RefundController(IRefundApi api, System.Func<long> clock)
    {
        _api = api;
        _clock = clock;
        Right = RefundRight.Unknown;
    }

    public event System.Action Changed;

    /// <summary>Whether this account may refund online payments (resolved from the access levels; re-read on demand).</summary>
    public RefundRight Right { get; private set; }

    public RefundOrderState StateOf(string orderId) => _states.GetValueOrDefault(orderId);

    private void Edit(string id, System.Func<RefundOrderState, RefundOrderState> f)
    {
        // A missing order starts from an all-null state, and Changed is raised after every edit.
        _states[id] = f(_states.GetValueOrDefault(id) ?? new RefundOrderState(null, null, null, 0, null, null, null, null, null));
        this.Changed?.Invoke();
    }

    /// <summary>Re-read whether this account may refund online payments. A fetch failure keeps the current value rather than guessing.</summary>
    public async Task RefreshRightAsync()
    {
        // Only transport errors are swallowed, which leaves Right unchanged and raises no Changed.
        // Any other exception reaches the caller.
        try
        {
            Right = await this._api.LoadRightAsync();
            this.Changed?.Invoke();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.IO.IOException) { }
    }

    /// <summary>Send a refund. Returns null on success, otherwise the failure. No-op while this order's request is in flight.</summary>
    public async Task<RefundFailure?> RunAsync(RefundRequest r, System.Action<RefundOutcome> onApplied = null, System.Action<RefundFailure> onFailed = null)
    {
        var id = r.OrderId;
        // While a request is in flight this returns null, which looks the same to the caller as
        // success.
        if (this._states.GetValueOrDefault(id)?.Pending != null) return null;
        // Pending is set before the await, so a second call for this order during the send hits
        // the guard above. Done and its fields are kept.
        this.Edit(id, s => s with
        {
            Pending = r,
            Failure = null,
            FailedRequest = null,
            FailureDetail = null,
            LimitMinor = null,
            Retry = null,
        });
        ApiResponse response;
        try { response = await this._api.SendAsync(r); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.IO.IOException) { response = new ApiResponse(0, ""); }
        if (response.Ok)
        {
            var outcome = Refunds.OutcomeOf(BusinessEnv.ParseObject(response.Body), r.AmountMinor);
            this.Edit(id, s => s with { Pending = null, Done = outcome, DoneRequest = r, DoneAtMs = this._clock() });
            // State is updated and Changed raised before the callback runs. The same order holds
            // for onFailed.
            onApplied?.Invoke(outcome);
            return null;
        }

        var f = Refunds.FailureOf(response);
        var body = BusinessEnv.ParseObject(response.Body);
        var detail = body?["message"] is JsonValue it && it.GetValueKind() == JsonValueKind.String ? it.GetValue<string>() : null;
        // This accepts a JSON number or a numeric string and rounds half up: 1234.5 gives 1235 and
        // 1234.4 gives 1234.
        long? limit = body?["limitMinor"] is JsonValue n
            && double.TryParse(n.ToJsonString(null).Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out var m)
                ? (long)Math.Floor(m + 0.5)
                : null;
        this.Edit(id, s => s with
        {
            Pending = null,
            Failure = f,
            FailedRequest = r,
            FailureDetail = f is RefundFailure.Provider or RefundFailure.OutcomeUnknown ? detail : null,
            LimitMinor = limit,
            Retry = Refunds.Retryable(f) ? r : null,
        });
        onFailed?.Invoke(f);
        return f;
    }

    /// <summary>Re-send the order's retryable failed request verbatim; nothing to retry completes with null.</summary>
    public System.Threading.Tasks.Task<RefundFailure?> RetryAsync(string orderId, System.Action<RefundOutcome> onApplied = null, System.Action<RefundFailure> onFailed = null)
    {
        var r = this._states.GetValueOrDefault(orderId)?.Retry;
        // This goes through RunAsync, so the in-flight guard applies and the same request object
        // is sent again.
        return r == null ? System.Threading.Tasks.Task.FromResult<RefundFailure?>(null) : this.RunAsync(r, onApplied, onFailed);
    }

    /// <summary>
    /// Pending and Done are left untouched. For an unknown order this still creates an empty entry
    /// and raises Changed.
    /// </summary>
    public void DismissFailure(string orderId) => this.Edit(orderId, s => s with
    {
        Failure = null,
        FailedRequest = null,
        FailureDetail = null,
        LimitMinor = null,
        Retry = null,
    });

    /// <summary>Forget everything this account owns (sign out).</summary>
    public void Clear()
    {
        this._states.Clear();
        this.Right = RefundRight.Unknown;
        this.Changed?.Invoke();
    }
}
