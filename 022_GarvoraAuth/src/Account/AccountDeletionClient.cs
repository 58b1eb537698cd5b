/*
 * Sends account-deletion create and status requests over a shared AuthHttp and turns each response
 * into a DeletionReply: Ok with parsed fields, or Failed with an AccountApiFailure. Both public
 * methods build an endpoint URL and a brand header map, then hand them to CallAsync with a parse
 * callback that accepts only that endpoint's expected statuses. CallAsync adds Authorization,
 * sends the request and maps non-success replies and network errors to failures.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Auth.Net;

namespace Garvora.Auth.Account;

/// <summary>
/// The account-deletion lifecycle: creating a deletion request and reading
/// its status over the package's shared HTTP client.
/// </summary>
public sealed class AccountDeletionClient : IAccountDeletionApi
{
    /// <summary>The disclosure version this client's consent copy carries.</summary>
    public const string AckVersion = "del-ack-2026-10-v1";

    private readonly AuthHttp _http;

    /// <summary>Builds the client around the owner's single shared HTTP client.</summary>
    public AccountDeletionClient(AuthHttp http) => _http = http;

    /// <inheritdoc />
    public async Task<DeletionReply<DeletionAccepted>> CreateAsync(
        string apiBase, string brand, string idToken, DeletionScope scope,
        string idempotencyKey, string ackVersion, string? app,
        CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["scope"] = DeletionScopes.Wire(scope),
            ["confirm"] = true,
            ["ackVersion"] = ackVersion,
        };
        // A blank or whitespace app is left out of the body entirely rather than sent as an empty
        // value.
        if (!string.IsNullOrWhiteSpace(app)) body["app"] = app;
        // The case-insensitive comparer means CallAsync's Authorization entry replaces any
        // differently cased key already present.
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["X-Garvora-Brand"] = brand,
            ["Idempotency-Key"] = idempotencyKey,
        };
        // TrimEnd keeps a base ending in '/' from producing a doubled slash. Only 200 or 202 is
        // parsed, so another success status such as 204 ends as invalid_response.
        return await CallAsync(HttpMethod.Post,
            apiBase.TrimEnd('/') + "/account/deletions",
            Encoding.UTF8.GetBytes(body.ToJsonString()),
            "Bearer " + idToken, headers,
            (status, raw) => status is 200 or 202 ? AccountLifecycleParse.Accepted(raw) : null,
            ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<DeletionReply<DeletionStatus>> StatusAsync(
        string apiBase, string brand, string deletionId, DeletionStatusAuth auth,
        CancellationToken ct = default)
    {
        // A blank id fails locally with status 0 and validation_failed, and no request is sent.
        if (string.IsNullOrWhiteSpace(deletionId))
        {
            return new DeletionReply<DeletionStatus>.Failed(
                new AccountApiFailure(0, "validation_failed", false, null, null,
                    null, null, null, null, null, null, null, null));
        }
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["X-Garvora-Brand"] = brand,
        };
        // Escaping keeps an id containing '/' or '?' inside a single path segment.
        return await CallAsync(HttpMethod.Get,
            apiBase.TrimEnd('/') + "/account/deletions/" + Uri.EscapeDataString(deletionId),
            null, auth.Header, headers,
            (status, raw) => status == 200 ? AccountLifecycleParse.Status(raw) : null,
            ct).ConfigureAwait(false);
    }

    private async Task<DeletionReply<T>> CallAsync<T>(
        HttpMethod method, string url, byte[]? body, string authorization,
        Dictionary<string, string> headers,
        Func<int, string, T?> parse, CancellationToken ct) where T : class
    {
        // This writes into the caller's dictionary, so the given authorization overrides any
        // header of that name.
        headers["Authorization"] = authorization;
        try
        {
            // A content type is passed only with a body, so the GET status call sends none.
            var reply = await _http.SendAsync(
                method, url, body, body is null ? null : "application/json",
                null, headers, ct).ConfigureAwait(false);
            if (!reply.IsSuccess)
            {
                return new DeletionReply<T>.Failed(AccountLifecycleParse.Failure(
                    reply.Status, reply.Text, AccountLifecycleParse.RetryAfter(reply)));
            }
            var fields = parse(reply.Status, reply.Text);
            // When the callback returns null, the reply becomes invalid_response and is marked
            // retryable.
            return fields is null
                ? new DeletionReply<T>.Failed(new AccountApiFailure(
                    reply.Status, "invalid_response", true,
                    null, null, null, null, null, null, null, null, null, null))
                : new DeletionReply<T>.Ok(fields);
        }
        catch (Exception e) when (AuthHttp.IsNetwork(e) || e is OperationCanceledException && !ct.IsCancellationRequested)
        {
            // Cancellation requested through ct is not caught and propagates. Any other
            // OperationCanceledException, like a network error, becomes a network failure.
            return new DeletionReply<T>.Failed(AccountApiFailure.Network());
        }
    }
}
