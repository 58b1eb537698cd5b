using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Pos.Money;

/// <summary>The cashier attached to a risk event.</summary>
public sealed record RiskEventCashier(string Sub, string? Name = null, string? Role = null);

/// <summary>
/// POS connector for the <b>staff PIN</b> — <c>PUT /admin/staff/pin</c>,
/// <c>PUT /admin/staff/pin/badge</c>, <c>POST /admin/staff/pin/verify</c>.
/// POST goes through the injected <c>post</c>, PUT through the optional <c>put</c>.
/// </summary>
public sealed class StaffPinClient(MoneyPost post, MoneyPost? put = null)
{
    /// <summary>
    /// Required transport for the verify calls.
    /// </summary>
    private readonly MoneyPost _post = post;
    /// <summary>
    /// Optional: without it, the Set* methods throw when called. The verify methods do not use it.
    /// </summary>
    private readonly MoneyPost? _put = put;

    /// <summary>
    /// Both PIN and badge verification use this path; they differ only in the body key.
    /// </summary>
    public const string VerifyPath = "/admin/staff/pin/verify";
    public const string ManagePath = "/admin/staff/pin";

    /// <summary>Write a staff PIN (PUT).</summary>
    public Task SetPinAsync(string targetSub, string pin, string? managerTicket, CancellationToken ct = default)
        => PutAsync(ManagePath, Body(targetSub, managerTicket, "pin", pin), ct);

    /// <summary>Write the staff <b>badge</b> (PUT).</summary>
    public Task SetBadgeAsync(string targetSub, string badge, string? managerTicket, CancellationToken ct = default)
        => PutAsync("/admin/staff/pin/badge", Body(targetSub, managerTicket, "badge", badge), ct);

    /// <summary>
    /// The missing-PUT failure is raised at call time, not at construction, so a verify-only client
    /// still works.
    /// </summary>
    private Task PutAsync(string path, JsonObject body, CancellationToken ct)
        => (_put ?? throw new InvalidOperationException("PUT is not wired for StaffPinClient"))(path, body, ct);

    /// <summary>
    /// The managerTicket field is sent only when it is non-blank; a blank or whitespace ticket is
    /// omitted, not sent empty.
    /// </summary>
    private static JsonObject Body(string targetSub, string? ticket, string key, string value)
    {
        var body = new JsonObject { ["targetSub"] = targetSub, [key] = value };
        if (!string.IsNullOrWhiteSpace(ticket)) body["managerTicket"] = ticket;
        return body;
    }

    /// <summary>Verify a staff PIN — POST <c>/admin/staff/pin/verify</c>: the operator of a confirmed PIN,
    /// or null when the response is not <c>ok</c>.</summary>
    public async Task<PinOperator?> VerifyPinAsync(string pin, CancellationToken ct = default)
    {
        // Only a true "ok" yields an operator; a false, missing or non-boolean "ok" returns null
        // rather than throwing.
        var o = await _post(VerifyPath,
            new JsonObject { ["pin"] = pin }, ct).ConfigureAwait(false);
        return MoneyApi.Bool(o, "ok") == true ? MoneyApi.Decode<PinOperator>(o["operator"]) : null;
    }

    /// <summary>Verify the staff <b>badge</b> — POST <c>/admin/staff/pin/verify</c> with <c>{badge}</c>: the operator,
    /// or null when the response is not <c>ok</c>.</summary>
    public async Task<PinOperator?> VerifyBadgeAsync(string badge, CancellationToken ct = default)
    {
        // Same contract as VerifyPinAsync, sent with a badge key instead of pin.
        var o = await _post(VerifyPath,
            new JsonObject { ["badge"] = badge }, ct).ConfigureAwait(false);
        return MoneyApi.Bool(o, "ok") == true ? MoneyApi.Decode<PinOperator>(o["operator"]) : null;
    }
}
