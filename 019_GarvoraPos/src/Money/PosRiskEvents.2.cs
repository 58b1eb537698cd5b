using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Orders.Data;
using Garvora.Orders.Pay;

namespace Garvora.Pos.Money;

/// <summary>
/// What <see cref="PosRiskJournal" /> needs to audit one financial event. <paramref name="Type" /> is a plain <c>string</c> (the wire name
/// of the event type). <paramref name="Register" />, <paramref name="Reason" /> and <paramref name="ReasonCode" /> are optional and default to null.
/// </summary>
public sealed record RiskEventInput(string Type, string LocationId, RiskEventCashier Cashier, double Amount = 0, double TipAmount = 0, string Currency = null,
    string Detail = null, string OrderId = null, string OrderNumber = null, string ReceiptId = null, string ApprovedBySub = null, string ApprovedByName = null,
    PosRegister Register = null, string Reason = null, string ReasonCode = null);

/// <summary>
/// The pure wire primitives of the counter-side risk-event audit — one <c>POST {apiBase}/admin/storage/pos-audit</c> per financial event.
/// The body's <c>event</c> object carries <c>eventId type at locationId cashierSub</c>, the optional keys (omitted when empty),
/// the optional register attribution (<see cref="RegisterFields" />) and reason keys (<see cref="ReasonFields" />), and <c>v: 1</c>.
/// </summary>
public static class PosRiskEvents
{
    /// <summary>POST verb path.</summary>
    public const string Path = "/admin/storage/pos-audit";

    /// <summary>Maximum length of the trimmed reason text.</summary>
    public const int ReasonMax = 200;

    /// <summary>Lowercase eventId for the journal key + the body's <c>eventId</c>.</summary>
    public static string NewEventId() => Guid.NewGuid().ToString();

    /// <summary>The journal key — <c>users/{owner}/pos-audit/{LOC}/{yyyy-MM}/{eventId}.json</c>.</summary>
    public static string Key(string ownerId, string locationId, string atIso, string eventId) =>
        $"users/{ownerId}/pos-audit/{locationId.ToUpperInvariant()}/{(atIso.Length > 7 ? atIso[..7] : atIso)}/{eventId}.json";

    /// <summary>The absolute audit URL — <paramref name="apiBase" />'s trailing <c>/</c> trimmed then the path appended.</summary>
    public static string Url(string apiBase) => apiBase.TrimEnd('/') + Path;

    /// <summary>Normalises an amount in euros: non-finite, zero and negative values become <c>0</c>; values of at least <c>1e27</c> pass
    /// unchanged; everything else is rounded to two decimals, half away from zero, on its shortest round-trip decimal representation.</summary>
    public static double Amount(double v)
    {
        // NaN, infinities, zero and negatives all become 0, so a refund-like negative never
        // reaches the wire as a negative amount.
        if (!double.IsFinite(v) || v <= 0d) return 0d;
        // Going through the shortest round-trip text and decimal keeps a value such as 2.675 at
        // 2.68, where rounding the binary double would give 2.67. The 1e27 cutoff leaves very
        // large values unchanged instead of parsing them into decimal.
        return v >= 1e27 ? v : (double)Math.Round(decimal.Parse(v.ToString("R", System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>The JSON <c>event</c> object of one posted event. The register attribution keys follow <c>approvedByName</c>, then the
    /// reason keys, then <c>v</c>. Blank optional values are omitted.</summary>
    public static JsonObject Build(RiskEventInput input, string eventId, string atIso)
    {
        var o = new JsonObject
        {
            ["eventId"] = eventId,
            ["type"] = input.Type,
            ["at"] = atIso,
            ["locationId"] = input.LocationId,
            ["cashierSub"] = input.Cashier?.Sub ?? "",
        };
        Put(o, "cashierName", input.Cashier?.Name);
        Put(o, "cashierRole", input.Cashier?.Role);
        Put(o, "orderId", input.OrderId);
        Put(o, "orderNumber", input.OrderNumber);
        Put(o, "receiptId", input.ReceiptId);
        // The amount is always written, even as 0, while tipAmount below is written only when
        // positive.
        o["amount"] = Amount(input.Amount);
        var tip = Amount(input.TipAmount);
        if (tip > 0) o["tipAmount"] = tip;
        Put(o, "currency", input.Currency);
        Put(o, "detail", input.Detail);
        Put(o, "approvedBySub", input.ApprovedBySub);
        Put(o, "approvedByName", input.ApprovedByName);
        foreach (var (key, value) in RegisterFields(input.Register)) o[key] = value;
        foreach (var (key, value) in ReasonFields(input.Reason, input.ReasonCode)) o[key] = value;
        o["v"] = 1;
        return o;
    }

    /// <summary>The optional <c>deviceId</c>/<c>deviceName</c> attribution keys for a paired <paramref name="reg" />; empty while unpaired.
    /// <c>deviceName</c> is omitted when empty.</summary>
    public static IReadOnlyList<KeyValuePair<string, string>> RegisterFields(PosRegister reg)
    {
        // A register with a blank DeviceId counts as unpaired, and it contributes no keys even if
        // it has a name.
        if (reg is null || string.IsNullOrWhiteSpace(reg.DeviceId)) return Array.Empty<KeyValuePair<string, string>>();
        var list = new List<KeyValuePair<string, string>> { new("deviceId", reg.DeviceId) };
        if (!string.IsNullOrEmpty(reg.DeviceName)) list.Add(new("deviceName", reg.DeviceName));
        return list;
    }

    /// <summary>The optional <c>reasonCode</c> and <c>reason</c> (trimmed, at most <see cref="ReasonMax" /> characters) keys; empty when both are blank.</summary>
    public static IReadOnlyList<KeyValuePair<string, string>> ReasonFields(string reason, string reasonCode)
    {
        var r = (reason ?? "").Trim();
        // Truncation happens after trimming, so the limit counts only meaningful characters. An
        // input of 250 characters keeps its first 200.
        if (r.Length > ReasonMax) r = r[..ReasonMax];
        var c = (reasonCode ?? "").Trim();
        var list = new List<KeyValuePair<string, string>>();
        if (c.Length > 0) list.Add(new("reasonCode", c));
        if (r.Length > 0) list.Add(new("reason", r));
        return list;
    }

    /// <summary>Classifies one post's HTTP outcome: <c>2xx</c> stored; <c>0</c> (no transport), <c>401</c>, <c>404</c> and <c>5xx</c> unavailable
    /// (buffered for a later upload); anything else rejected.</summary>
    public static RiskPostOutcome OutcomeOf(int status) => status is >= 200 and <= 299 ? RiskPostOutcome.Stored
        : status is >= 500 or 401 or 404 or 0 ? RiskPostOutcome.Unavailable : RiskPostOutcome.Rejected;

    /// <summary>POSTs one event as body <c>{ event }</c> to <see cref="Path" />. A <see cref="StaffApiException" /> is classified by its status;
    /// cancellation propagates; any other failure counts as unavailable.</summary>
    public static async Task<RiskPostOutcome> PostAsync(MoneyPost post, JsonObject ev, CancellationToken ct = default)
    {
        try
        {
            // The event is deep-cloned because a JsonNode can have only one parent. Attaching ev
            // itself would tie it to this wrapper, and ev.ToJsonString() for the buffered upload
            // is still called afterwards.
            await post(Path, new JsonObject { ["event"] = ev.DeepClone() }, ct).ConfigureAwait(false);
            return RiskPostOutcome.Stored;
        }
        catch (Garvora.Orders.Data.StaffApiException e) { return OutcomeOf(e.Status); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            return RiskPostOutcome.Unavailable; // transport and other non-staff failures
        }
    }

    /// <summary>UTC ISO-8601 instant with a trailing <c>Z</c> and up to seven fractional digits.</summary>
    internal static string IsoInstant(DateTimeOffset at) =>
        at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", System.Globalization.CultureInfo.InvariantCulture);

    private static void Put(JsonObject o, string key, string value)
    {
        // Whitespace-only values count as blank, so keys are never written with empty or
        // spaces-only strings.
        if (!string.IsNullOrWhiteSpace(value)) o[key] = value;
    }
}

/// <summary>
/// Records risk events: posts each event and, when the endpoint is unavailable, uploads the event body under its journal key so a later
/// sweep can deliver it. Never throws into the caller except on cancellation.
/// </summary>
public sealed class PosRiskJournal(
    Func<CancellationToken, Task<string>> ownerId,
    Func<string, string, CancellationToken, Task> upload,
    Func<JsonObject, CancellationToken, Task<RiskPostOutcome>> post = null,
    TimeProvider time = null,
    Func<string> idGen = null,
    Action<Exception, string> onError = null)
{
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly Func<string> _idGen = idGen ?? PosRiskEvents.NewEventId;

    /// <summary>Records one event and returns its <b>eventId</b> when it was stored or buffered; <b>null</b> when nothing was recorded
    /// (no location, no owner, a rejected post, or an own failure). Cancellation propagates.</summary>
    public async Task<string> RecordAsync(RiskEventInput input, CancellationToken ct = default)
    {
        try
        {
            // Without a location there is no journal key, so the event is dropped before asking
            // for the owner.
            if (string.IsNullOrWhiteSpace(input.LocationId)) return null;
            var owner = await ownerId(ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(owner)) return null;
            var eventId = _idGen();
            // A single clock read feeds both the body's "at" and the journal key's month, so an
            // event near midnight at month end cannot land in a month folder that disagrees with
            // its timestamp.
            var at = PosRiskEvents.IsoInstant(_time.GetUtcNow()); // at + yyyy-MM derive from one clock read
            var ev = PosRiskEvents.Build(input, eventId, at);
            // no post seam counts as unavailable → buffered like a transient failure
            var outcome = post is null ? RiskPostOutcome.Unavailable : await post(ev, ct).ConfigureAwait(false);
            switch (outcome)
            {
                case RiskPostOutcome.Stored:
                    return eventId;
                case RiskPostOutcome.Rejected:
                    // Returning null tells the caller nothing was kept.
                    return null; // never buffered — a retry would be rejected again
                default: // Unavailable — keep the body for a later upload
                    // If the upload fails, the catch below logs it and returns null. The money
                    // step still proceeds.
                    await upload(PosRiskEvents.Key(owner, input.LocationId, at, eventId), ev.ToJsonString(), ct).ConfigureAwait(false);
                    return eventId;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception e) // a failed risk-event write never fails the money step that fired it
        {
            onError?.Invoke(e, $"pos risk event {input.Type} not recorded (non-fatal)");
            return null;
        }
    }
}
