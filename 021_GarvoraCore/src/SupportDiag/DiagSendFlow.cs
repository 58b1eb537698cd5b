/*
 * Turns a diagnostics decision into server calls. Accepting a pending request, or starting a
 * self-initiated one, first obtains an upload ticket and base, then uploads the parts and sends a
 * completion that lists each part's status. Declining only answers the request. DiagHttpException
 * failures are returned as DiagSendOutcome values rather than thrown, with server codes reduced by
 * Reason to a short lowercase token. OperationCanceledException is never caught. A server-offered
 * upload base is used only when it has the expected shape; otherwise one is derived from apiBase.
 */
using System.Text.RegularExpressions;

namespace Garvora.Core.SupportDiag;

/// <summary>Server offer üzerindeki kullanıcı kararının paket göndermeye çevrilmesi; XF'ten bağımsız, kayıt/part gönderim adımlarını enjekte edilen işlevlerle yürütür.</summary>
public sealed class DiagSendFlow
{
    private readonly IDiagApi _api;
    /// <summary>
    /// The device kind sent with a decline, where the caller supplies no DiagDevice.
    /// </summary>
    private readonly string _kind;
    public DiagSendFlow(IDiagApi api, string kind) { _api = api; _kind = kind; }

    public async Task<DiagSendOutcome> AcceptAsync(
        DiagPending req, DiagDevice device, string? apiBase,
        Func<string, string> buildPart,
        IDiagBridgeUploader? bridge,
        CancellationToken ct = default)
    {
        DiagAnswerReply reply;
        try
        {
            reply = await _api.AnswerAsync(req.Id, accept: true, device, ct).ConfigureAwait(false);
        }
        catch (DiagHttpException ex)
        {
            // A 409 maps to AnsweredElsewhere and 404/410 map to Gone; any other status becomes
            // Failed.
            return AnswerFailure(ex);
        }
        var ticket = reply.UploadTicket;
        // Without a ticket no part can be uploaded, so the flow stops before resolving a base.
        if (ticket is null) return new DiagSendOutcome.Failed("no_ticket");
        var uploadBase = ResolveUploadBase(reply.UploadBase, apiBase, req.Id);
        if (uploadBase is null) return new DiagSendOutcome.Failed("bad_upload_base");
        // Accepted requests pass no reference; the self flow passes the server's Ref.
        return await UploadAsync(req.Id, uploadBase, ticket, req.WantsBridge, buildPart, bridge, null, ct).ConfigureAwait(false);
    }

    public async Task<DiagSendOutcome> SelfAsync(
        string? note, bool withBridge, DiagDevice device,
        string? apiBase,
        Func<string, string> buildPart,
        IDiagBridgeUploader? bridge,
        CancellationToken ct = default)
    {
        DiagSelfReply reply;
        // These are the parts declared to the server up front: "bridge" is included only when
        // requested.
        var parts = withBridge ? (IReadOnlyList<string>)new[] { "pos", "bridge" } : new[] { "pos" };
        try
        {
            reply = await _api.SelfAsync(note, parts, device, ct).ConfigureAwait(false);
        }
        catch (DiagHttpException ex)
        {
            DiagJournal.Warn("sys", "diag self refused", new Dictionary<string, object?> { ["code"] = ex.Code, ["status"] = ex.Status });
            // Unlike answer failures, a refusal here keeps the HTTP status and retry-after so the
            // caller can tell when to try again.
            return new DiagSendOutcome.Failed(Reason(ex.Code), ex.Status, ex.RetryAfterSec);
        }
        var ticket = reply.UploadTicket;
        if (ticket is null) return new DiagSendOutcome.Failed("no_ticket");
        // The server-assigned id from the reply, not a request id, names the upload path.
        var uploadBase = ResolveUploadBase(reply.UploadBase, apiBase, reply.Id);
        if (uploadBase is null) return new DiagSendOutcome.Failed("bad_upload_base");
        return await UploadAsync(reply.Id, uploadBase, ticket, withBridge, buildPart, bridge, reply.Ref, ct).ConfigureAwait(false);
    }

    /// <summary>Her parçayı yükle, tamamla; sonuç normalize edilmiş parça durumlarıdır.</summary>
    private async Task<DiagSendOutcome> UploadAsync(
        string id, string uploadBase, string ticket,
        bool wantsBridge,
        Func<string, string> buildPart,
        IDiagBridgeUploader? bridge,
        string? reference,
        CancellationToken ct)
    {
        // A status is collected for each part whether or not it fails, so the completion lists pos
        // and, when wanted, bridge.
        var parts = new Dictionary<string, string>(StringComparer.Ordinal);
        var posHttpStatus = 0;
        try
        {
            // buildPart runs inside the try, so an exception while building the payload is
            // recorded as "failed:build" instead of aborting the upload.
            await _api.PutPartAsync(uploadBase, "pos", ticket, buildPart(id), ct).ConfigureAwait(false);
            DiagJournal.Info("sys", "diag part sent", new Dictionary<string, object?> { ["part"] = "pos" });
            parts["pos"] = "sent";
        }
        catch (DiagHttpException ex) { parts["pos"] = "failed:" + Reason(ex.Code); posHttpStatus = ex.Status; }
        catch (Exception ex) when (ex is not OperationCanceledException) { parts["pos"] = "failed:build"; }
        if (wantsBridge)
        {
            // A missing uploader still records an entry, so the completion reports bridge as
            // unavailable rather than leaving it out.
            if (bridge is null) parts["bridge"] = "unavailable:no_bridge";
            else
            {
                try
                {
                    var status = await bridge.UploadAsync(id, uploadBase + "/part/bridge", ticket, ct).ConfigureAwait(false);
                    // The uploader's status is free text, so it is reduced to the sent /
                    // unavailable:x / failed:x set.
                    parts["bridge"] = NormalizeStatus(status);
                }
                catch (Exception ex) when (ex is not OperationCanceledException) { parts["bridge"] = "failed:error"; }
            }
        }
        var completed = false;
        // Completion gets at most two attempts. A nonzero status below 500 stops at once, while
        // status 0 or 500 and above is retried once; after that, completed stays false.
        for (var attempt = 0; attempt < 2 && !completed; attempt++)
        {
            try
            {
                await _api.CompleteAsync(uploadBase, ticket, parts, ct).ConfigureAwait(false);
                completed = true;
            }
            catch (DiagHttpException ex) when (ex.Status != 0 && ex.Status < 500)
            {
                break;
            }
            catch (DiagHttpException)
            {
            }
        }
        var fields = new Dictionary<string, object?>(StringComparer.Ordinal) { ["completed"] = completed };
        foreach (var (k, v) in parts) fields[k] = v;
        DiagJournal.Info("sys", "diag sent", fields);
        // Done is returned even when completion failed; the completed flag carries that result.
        return new DiagSendOutcome.Done(parts, completed, reference, posHttpStatus);
    }

    public async Task<DiagSendOutcome> DeclineAsync(string id, CancellationToken ct = default)
    {
        try
        {
            await _api.AnswerAsync(id, accept: false, new DiagDevice(_kind, null), ct).ConfigureAwait(false);
            return new DiagSendOutcome.Declined();
        }
        catch (DiagHttpException ex) { return AnswerFailure(ex); }
    }

    /// <summary>409 alan başkasıdır, 404/410 kayıt yok; diğer durumlar gösterilen nedene çevrilir.</summary>
    private static DiagSendOutcome AnswerFailure(DiagHttpException ex) =>
        ex.Status switch
        {
            409 => new DiagSendOutcome.AnsweredElsewhere(),
            404 or 410 => new DiagSendOutcome.Gone(),
            _ => new DiagSendOutcome.Failed(Reason(ex.Code))
        };

    /// <summary>Göndericiye gösterilen yapısal neden: sunucunun hata kodu.
    /// Sınırlı bir küçük harfli küme; uzun yanıt gövdesi olmadan günlüğe ve mesaja sığar.</summary>
    public static string Reason(string? code)
    {
        // Example: "Rate Limit!" becomes "rate_limit_". A null or empty code gives "error", and
        // anything over 48 characters is cut to 48.
        var cleaned = ReasonBad.Replace((code ?? "").ToLowerInvariant(), "_");
        if (cleaned.Length > 48) cleaned = cleaned[..48];
        return cleaned.Length == 0 ? "error" : cleaned;
    }
    private static readonly Regex ReasonBad = new("[^a-z0-9_.-]", RegexOptions.CultureInvariant);

    /// <summary>Part upload sonucunu günlük/complete kümesine indirger: sent | unavailable:x | failed:x.</summary>
    public static string NormalizeStatus(string? s)
    {
        // Examples: " unavailable:No Bridge " becomes "unavailable:no_bridge", "ok" becomes
        // "failed:ok", "failed" with no colon becomes "failed:failed", and null gives
        // "failed:error".
        var value = s?.Trim() ?? "";
        if (value == "sent") return value;
        var colon = value.IndexOf(':');
        var head = colon < 0 ? value : value[..colon];
        return (head == "unavailable" || head == "failed") && colon >= 0
            ? head + ":" + Reason(value[(colon + 1)..])
            : "failed:" + Reason(value);
    }

    /// <summary>Sunucunun verdiği upload_base, yalnız https ise, <paramref name="apiBase"/> ile aynı host'taysa ve yol o kimlik için <c>/remote/diag/{id}</c> ise kullanılır; değilse <paramref name="apiBase"/>'den türetilen yolu kullanır.</summary>
    public static string? ResolveUploadBase(string? uploadBase, string? apiBase, string id)
    {
        // Trailing slashes are trimmed so the appended id path and the path comparison line up.
        var api = apiBase?.Trim().TrimEnd('/');
        if (string.IsNullOrEmpty(api)) api = null;
        var derived = api is null ? null : api + "/remote/diag/" + id;
        var claimed = uploadBase?.Trim().TrimEnd('/');
        // With no claimed base the derived one is used, and that is null when apiBase is empty
        // too.
        if (string.IsNullOrEmpty(claimed)) return derived;
        // With id 7, an https base with no query or fragment, on the apiBase host and with path
        // exactly /remote/diag/7, is kept. An http scheme, another host, or /remote/diag/8 falls
        // back to apiBase + "/remote/diag/7". The port is not compared. An unparsable apiBase
        // rejects every claim, and a null apiBase skips the host check but leaves only null as the
        // fallback.
        return Uri.TryCreate(claimed, UriKind.Absolute, out var shape)
               && shape.Scheme == "https" && shape.Query.Length == 0 && shape.Fragment.Length == 0
               && shape.AbsolutePath == "/remote/diag/" + id
               && (api is null || (Uri.TryCreate(api, UriKind.Absolute, out var origin)
                                    && string.Equals(origin.Host, shape.Host, StringComparison.OrdinalIgnoreCase)))
            ? claimed : derived;
    }
}
