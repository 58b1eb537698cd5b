using System.Globalization;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Money;

/// <summary>
/// An identified counterparty with role "supplier" — the only kind a supplier payment
/// may be booked against. Exactly what the admin CRM list returns.
/// </summary>
public sealed record SupplierCard(string Id, string Name);

/// <summary>
/// The auth-side claim a supplier payment makes, computed only from what the till has
/// already confirmed. Posting the same one again replays the original across devices.
/// </summary>
public sealed record PayablePayment(
    string CounterpartyId,
    long AmountMinor,
    string PaymentRef,
    string Date,
    string? Note = null
);

/// <summary>Pure logic behind the supplier picker and the payment claim.</summary>
public static class SupplierPayables
{
    /// <summary>
    /// The payment's reference: the document number when there is one, followed by the
    /// till movement, capped at 120 characters.
    /// </summary>
    public static string PaymentRef(string movementId, string? docNumber)
    {
        // The document number is flattened to one line of at most 60 characters first, so the
        // movement id still fits inside the 120 cap in most cases.
        string? doc = SupplierPayout.OneLine(docNumber, 60);
        string r = doc is not null ? doc + " · POS " + movementId : "POS " + movementId;
        // Truncation is a plain cut. Two movements that share a long prefix could collide only if
        // the movement id itself is pushed past the cap.
        return r.Length <= 120 ? r : r[..120];
    }

    /// <summary>
    /// The claim behind one cash movement, or null when it isn't a supplier payout to an
    /// identified counterparty with a positive amount.
    /// </summary>
    public static PayablePayment? PaymentFor(CashMovement mv, string? note, DateOnly? today = null)
    {
        // A counterparty that is missing, has a null id or has a blank id all end up as the empty
        // string, so every one of them is rejected by the same check.
        string id = mv.Counterparty?.Id?.Trim() ?? "";
        if (mv.Type != "pay_out" || mv.Category != "supplier_payment" || id.Length == 0)
        {
            return null;
        }
        // Amounts are converted to minor units with half rounded away from zero: 12.345 becomes
        // 1234.5 and then 1235. This happens before the sign check, so 0.004 rounds to 0 and is
        // refused.
        long minor = (long)Math.Round(mv.Amount * 100d, MidpointRounding.AwayFromZero);
        if (minor <= 0)
        {
            return null;
        }
        // Without an injected date, the local clock's calendar day is used. The invariant culture
        // keeps the digits ASCII under any till locale.
        string date = (today ?? DateOnly.FromDateTime(DateTime.Now))
            .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return new PayablePayment(id, minor, PaymentRef(mv.Id, mv.DocNumber), date,
            SupplierPayout.OneLine(note, 500));
    }

    /// <summary>
    /// How a failed post is read. Only an unidentifiable account is re-picked — a missing
    /// right or a withdrawn supplier is a fact, not something the operator does wrong.
    /// </summary>
    public static PayableOutcome OutcomeOf(int status, string? error)
    {
        switch (status)
        {
            case 401:
            case 403:
                return PayableOutcome.NoRights;
            // A 409 becomes NotSupplier only when the error code names that reason. Any other
            // conflict, or a null code, is treated as Failed.
            case 409 when error?.Contains("not_supplier") == true:
                return PayableOutcome.NotSupplier;
            // Status 0 here stands for no HTTP response at all, so it is reported as Offline
            // rather than as a server refusal.
            case 0:
                return PayableOutcome.Offline;
        }
        return PayableOutcome.Failed;
    }

    /// <summary>The supplier cards of a list response; rows without an id or a name are skipped.</summary>
    public static IReadOnlyList<SupplierCard> ParseCards(JsonNode? data)
    {
        // A missing or non-array "items" produces an empty list instead of an error, and so does a
        // null response.
        if (data?["items"] is not JsonArray items)
        {
            return [];
        }
        var cards = new List<SupplierCard>();
        foreach (JsonNode? item in items)
        {
            // Ids that are non-string JSON values, numbers for example, fail TryGetValue and count
            // as absent, so the row is skipped.
            string id = item?["id"] is JsonValue idValue && idValue.TryGetValue(out string? rawId)
                ? rawId.Trim() : "";
            string name = item?["displayName"] is JsonValue nameValue && nameValue.TryGetValue(out string? rawName)
                ? rawName.Trim() : "";
            if (id.Length > 0 && name.Length > 0)
            {
                cards.Add(new SupplierCard(id, name));
            }
        }
        return cards;
    }

    /// <summary>Body of a supplier search on the counterparty list.</summary>
    public static JsonObject SearchBody(string locationId, string query, int limit = 8) => new()
    {
        ["locationId"] = locationId,
        ["filters"] = new JsonObject
        {
            ["search"] = query.Trim(),
            ["role"] = "supplier",
        },
        ["offset"] = 0,
        ["limit"] = limit,
    };

    /// <summary>Body of a payment claim; the note is sent only when there is one.</summary>
    public static JsonObject PaymentBody(string locationId, PayablePayment p)
    {
        var body = new JsonObject
        {
            ["locationId"] = locationId,
            ["counterpartyId"] = p.CounterpartyId,
            ["kind"] = "payment",
            ["amountMinor"] = p.AmountMinor,
            ["paymentRef"] = p.PaymentRef,
            ["date"] = p.Date,
        };
        // An absent note leaves the key out of the body altogether, rather than sending a JSON
        // null.
        if (p.Note is not null)
        {
            body["note"] = p.Note;
        }
        return body;
    }
}
