using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Orders.Data;

namespace Garvora.Pos.Money;

/// <summary>
/// Risk events for money actions (refunds, voids, discounts, gift cards): who stood where
/// (register, logged-in cashier), when, what and how much, reviewed by the owner per location.
/// </summary>
public static class PosRiskEvents
{
    /// <summary>Relative to the API origin.</summary>
    public const string Path = "/admin/storage/pos-audit";

    /// <summary>Longest reason kept; a longer one is truncated rather than rejected.</summary>
    public const int ReasonMax = 200;

    /// <summary>One id per event so a resend (queue replay) is the same event, never a second row.</summary>
    public static string NewEventId() => Guid.NewGuid().ToString();

    /// <summary>Blob path: users/{owner}/pos-audit/{LOCATION}/{yyyy-MM}/{eventId}.json.</summary>
    public static string Key(string ownerId, string locationId, string atIso, string eventId) =>
        $"users/{ownerId}/pos-audit/{locationId.ToUpperInvariant()}/{(atIso.Length > 7 ? atIso[..7] : atIso)}/{eventId}.json";

    /// <summary>Full URL of the ingest endpoint.</summary>
    public static string Url(string apiBase) => apiBase.TrimEnd('/') + Path;

    /// <summary>
    /// An amount rounded to two decimals: the double's round-trip text parsed as a decimal,
    /// then rounded with MidpointRounding.AwayFromZero.
    /// </summary>
    /// <remarks>
    /// NaN, infinities, zero and negative values become 0; values at or above 1e27 are
    /// returned unrounded.
    /// </remarks>
    public static double Amount(double v)
    {
        // Checked first because decimal.Parse would throw on the "NaN" or "Infinity" text.
        if (!double.IsFinite(v) || v <= 0)
            return 0;
        // This cap keeps decimal.Parse inside decimal's range of about 7.9e28, where it would
        // otherwise overflow.
        if (v >= 1e27)
            return v;
        // The round-trip text keeps the written digits. For 2.675, whose binary value lies just
        // below the midpoint, Math.Round on the double gives 2.67, but the decimal 2.675 rounds to
        // 2.68.
        return (double)Math.Round(decimal.Parse(v.ToString("R", CultureInfo.InvariantCulture),
            NumberStyles.Float, CultureInfo.InvariantCulture), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// The row: {eventId,type,at,locationId,cashierSub}, optional cashierName/cashierRole,
    /// orderId/orderNumber/receiptId, amount and tipAmount (when above 0), currency, detail,
    /// approvedBySub/approvedByName, the register fields, reasonCode/reason (truncated to 200)
    /// and v. Blank optional fields are omitted.
    /// </summary>
    public static JsonObject Build(RiskEventInput input, string eventId, string atIso)
    {
        // cashierSub is always present and is "" when no cashier is set, so every row carries the
        // member.
        var o = new JsonObject
        {
            ["eventId"] = eventId,
            ["type"] = input.Type,
            ["at"] = atIso,
            ["locationId"] = input.LocationId,
            ["cashierSub"] = input.Cashier?.Sub ?? "",
        };

        void putIfPresent(string k, string? v)
        {
            // A whitespace-only value counts as blank and leaves the member out.
            if (!string.IsNullOrWhiteSpace(v))
                o[k] = v;
        }
        putIfPresent("cashierName", input.Cashier?.Name);
        putIfPresent("cashierRole", input.Cashier?.Role);
        putIfPresent("orderId", input.OrderId);
        putIfPresent("orderNumber", input.OrderNumber);
        putIfPresent("receiptId", input.ReceiptId);
        // amount is always written, as 0 for an invalid or non-positive input, while tipAmount
        // only appears when positive.
        o["amount"] = Amount(input.Amount);
        var tip = Amount(input.TipAmount);
        if (tip > 0)
            o["tipAmount"] = tip;
        putIfPresent("currency", input.Currency);
        putIfPresent("detail", input.Detail);
        putIfPresent("approvedBySub", input.ApprovedBySub);
        putIfPresent("approvedByName", input.ApprovedByName);
        foreach (var (k, v) in RegisterFields(input.Register))
            o[k] = v;
        foreach (var (k, v) in ReasonFields(input.Reason, input.ReasonCode))
            o[k] = v;
        // Row schema version.
        o["v"] = 1;
        return o;
    }

    /// <summary>
    /// The register as {deviceId[, deviceName]}. Empty list when no register or no device id
    /// is set.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, string>> RegisterFields(Orders.Pay.PosRegister? reg)
    {
        // A deviceName without a deviceId is dropped along with it.
        if (reg is null || string.IsNullOrWhiteSpace(reg.DeviceId))
            return Array.Empty<KeyValuePair<string, string>>();
        var f = new List<KeyValuePair<string, string>> { new("deviceId", reg.DeviceId) };
        // Only null or empty is skipped here, so a whitespace-only name is kept.
        if (!string.IsNullOrEmpty(reg.DeviceName))
            f.Add(new KeyValuePair<string, string>("deviceName", reg.DeviceName!));
        return f;
    }

    /// <summary>
    /// The optional reason {reasonCode, reason}. Trimmed; a blank or null value omits its
    /// member rather than stamping an empty one; the reason is truncated to <see cref="ReasonMax"/>.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, string>> ReasonFields(string? reason, string? reasonCode)
    {
        // Trimming happens before the cut, so the ReasonMax limit counts trimmed characters.
        var r = reason?.Trim() ?? "";
        if (r.Length > ReasonMax)
            r = r[..ReasonMax];
        var code = reasonCode?.Trim() ?? "";
        var f = new List<KeyValuePair<string, string>>();
        if (code.Length > 0)
            f.Add(new KeyValuePair<string, string>("reasonCode", code));
        if (r.Length > 0)
            f.Add(new KeyValuePair<string, string>("reason", r));
        return f;
    }

    /// <summary>
    /// What a send attempt means. 2xx is stored; no connection (0), 401, 404 and 5xx may heal
    /// and are kept queued; any other status is rejected on every replay, so it is spent and
    /// reported, never retried.
    /// </summary>
    public static RiskPostOutcome OutcomeOf(int status) =>
        status is >= 200 and <= 299 ? RiskPostOutcome.Stored
            : status is not 0 and < 500 and not 401 and not 404 ? RiskPostOutcome.Rejected
            : RiskPostOutcome.Unavailable;

    /// <summary>
    /// Sends one event as {"event": ...} and names the outcome. A StaffApiException maps its
    /// status through <see cref="OutcomeOf"/>; only a cancellation by the caller propagates,
    /// every other failure is reported as unavailable.
    /// </summary>
    public static async Task<RiskPostOutcome> PostAsync(MoneyPost post, JsonObject ev,
        CancellationToken ct = default)
    {
        try
        {
            // The clone leaves the caller's node without a parent, because a JsonNode may have
            // only one. The same object can then still be queued or written after this send.
            await post(Path, new JsonObject { ["event"] = ev.DeepClone() }, ct).ConfigureAwait(false);
            return RiskPostOutcome.Stored;
        }
        catch (StaffApiException api)
        {
            // The status decides whether the event stays queued or is spent.
            return OutcomeOf(api.Status);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation propagates; a cancellation from any other token
            // is reported as unavailable.
            throw;
        }
        catch
        {
            // Any other failure counts as unavailable, so the caller queues the event rather than
            // losing it.
            return RiskPostOutcome.Unavailable;
        }
    }

    /// <summary>UTC instant with a trailing Z.</summary>
    internal static string IsoInstant(DateTimeOffset at) =>
        at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", CultureInfo.InvariantCulture);
}
