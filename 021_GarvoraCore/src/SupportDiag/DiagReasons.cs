namespace Garvora.Core.SupportDiag;

/// <summary>
/// The one table from a diag send's failure code (or a part status such as
/// <c>failed:network</c> / <c>unavailable:no_bridge</c>) to the reason shown to staff.
/// </summary>
public static class DiagReasons
{
    /// <summary>The code of a part status or server code: the text after <c>failed:</c> or
    /// <c>unavailable:</c>, cleaned as <see cref="DiagSendFlow.Reason"/> does; "error" when empty.</summary>
    public static string CodeOf(string? statusOrCode)
    {
        var s = statusOrCode?.Trim() ?? "";
        var colon = s.IndexOf(':');
        if (colon >= 0 && s[..colon] is "failed" or "unavailable") s = s[(colon + 1)..];
        return DiagSendFlow.Reason(s);
    }

    /// <summary>What kind of failure <paramref name="code"/> is; the HTTP status decides where the
    /// code names nothing known. <see cref="DiagReasonKind.Unknown"/> when neither does.</summary>
    public static DiagReasonKind Classify(string? code, int httpStatus)
    {
        if (string.IsNullOrWhiteSpace(code) && httpStatus == 0) return DiagReasonKind.Unknown;
        var byCode = CodeOf(code) switch
        {
            "no_bridge" or "bridge_offline" => DiagReasonKind.NoBridge,
            "bridge" or "bridge_failed" => DiagReasonKind.BridgeFailed,
            "network" or "timeout" or "offline" => DiagReasonKind.Network,
            "unauthorized" or "forbidden" => DiagReasonKind.Unauthorized,
            "rate_limited" or "too_many_requests" => DiagReasonKind.RateLimited,
            "region" or "wrong_region" => DiagReasonKind.Region,
            "service_off" or "disabled" => DiagReasonKind.ServiceOff,
            "too_large" or "payload_too_large" => DiagReasonKind.TooLarge,
            "expired" or "gone" or "ticket_expired" => DiagReasonKind.Expired,
            "bad_reply" or "no_ticket" or "bad_upload_base" => DiagReasonKind.ServerReply,
            "cancelled" or "canceled" => DiagReasonKind.Cancelled,
            _ => DiagReasonKind.Unknown,
        };
        if (byCode != DiagReasonKind.Unknown) return byCode;
        return httpStatus switch
        {
            401 or 403 => DiagReasonKind.Unauthorized,
            410 => DiagReasonKind.Expired,
            413 => DiagReasonKind.TooLarge,
            429 => DiagReasonKind.RateLimited,
            503 => DiagReasonKind.ServiceOff,
            >= 500 and < 600 => DiagReasonKind.ServerError,
            _ => DiagReasonKind.Unknown,
        };
    }
}
