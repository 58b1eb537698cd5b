using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Orders.Data;

namespace Garvora.Pos.Service.School;

/// <summary>A billing family: the account with its balance, outstanding debt and students.</summary>
/// <param name="AccountId">The account id.</param>
/// <param name="Label">Display label.</param>
/// <param name="BalanceMinor">The account balance, minors.</param>
/// <param name="Currency">ISO code formatting the amounts.</param>
/// <param name="DebtMinor">Outstanding debt, minors.</param>
/// <param name="Students">The family's students.</param>
public sealed record SchoolContactFamily(
    string AccountId, string Label, long BalanceMinor, string Currency, long DebtMinor,
    IReadOnlyList<SchoolContactStudent> Students);

/// <summary>One row of a staff-accessible school people list; students additionally carry
/// their account balance.</summary>
/// <param name="Id">The school person's id (also the section detail key).</param>
/// <param name="Label">Display label.</param>
/// <param name="Status">Status for the section tabs.</param>
/// <param name="AccountId">Linked account id.</param>
/// <param name="BalanceMinor">The linked account's balance, minors.</param>
/// <param name="PiiRef">Opaque handle for reading optional details.</param>
/// <param name="PiiClass">The server's optional-detail label.</param>
public sealed record SchoolStudentEntry(
    string Id, string Label, string Status, string AccountId, long BalanceMinor,
    string PiiRef, string PiiClass);

/// <summary>A school account entry.</summary>
/// <param name="Id">The account id.</param>
/// <param name="Label">Display label.</param>
/// <param name="BalanceMinor">Outstanding balance, minors.</param>
/// <param name="Currency">ISO code formatting the balance.</param>
public sealed record SchoolAccountEntry(string Id, string Label, long BalanceMinor, string Currency);

/// <summary>
/// A school-API failure carrying the stable error code, HTTP status and, when the server
/// reports it, the refundable excess.
/// </summary>
public sealed class SchoolApiException : Exception
{
    /// <summary>The stable error code.</summary>
    public string Code { get; }

    /// <summary>HTTP status, 0 on a transport/decode failure.</summary>
    public int Status { get; }

    /// <summary>Refundable excess minors reported by the server, else null.</summary>
    public long? RefundableMinor { get; }

    /// <summary>Creates a school-API failure.</summary>
    public SchoolApiException(string code, int status, long? refundableMinor, Exception inner)
        : base(code, inner)
    {
        Code = code;
        Status = status;
        RefundableMinor = refundableMinor;
    }

    /// <summary>True when the school module (or its section) is disabled, the server is
    /// unreachable, or the server failed — the offline-skip condition.</summary>
    public bool Unavailable =>
        Code is "school_disabled" or "school_section_disabled" or "network"
        || Status >= 500
        || Status == 0
        || (Status == 404 && Code.StartsWith("http_", StringComparison.Ordinal));

    /// <summary>True when the server refused the scope/permission.</summary>
    public bool Denied => (Status == 403 && Code != "school_section_disabled")
        || Code == "scope_denied" || Code == "forbidden";

    /// <summary>True when the invoice or account is missing on the server.</summary>
    public bool NotFound => Code is "invoice_not_found" or "account_not_found";

    /// <summary>Translates any thrown failure into a SchoolApiException; code and status come from the error envelope.</summary>
    /// <param name="e">The thrown failure.</param>
    public static SchoolApiException From(Exception e)
    {
        // The failure is returned unchanged, so calling From again keeps the code, status and
        // refundable excess instead of wrapping it a second time.
        if (e is SchoolApiException java)
        {
            return java;
        }

        // Only this type carries an HTTP status and a response body. Every other failure is
        // reported with status 0.
        if (e is StaffApiException http)
        {
            var body = http.Body;
            // Code lookup order: a non-empty string "error", then "error.code", then a top-level
            // "code". For example, {"error":{"code":"scope_denied"}} yields "scope_denied". Empty
            // strings fall through to the next source.
            var code = body?["error"] is JsonValue raw && raw.TryGetValue<string>(out string? scalar) && scalar.Length > 0
                ? scalar
                : body?["error"] is JsonObject errorObject && errorObject["code"] is JsonValue nested && nested.TryGetValue<string>(out string? nestedValue) && nestedValue.Length > 0
                ? nestedValue
                : body?["code"] is JsonValue top && top.TryGetValue<string>(out string? topValue) && topValue.Length > 0
                ? topValue
                : null;
            // The refundable excess may sit at the top level or under "data". The top-level value
            // is tried first, and the result is null when neither holds one.
            long? refundable = PosSchoolWire.LongOf(body?["refundableMinor"])
                ?? PosSchoolWire.LongOf(body?["data"] is JsonObject nestedBody
                    ? nestedBody["refundableMinor"] : null);
            // With no envelope code, a 404 becomes "http_404", which Unavailable treats as
            // offline. An enveloped 404 such as "account_not_found" stays a NotFound instead.
            // Status 0 becomes "network".
            return new SchoolApiException(
                code ?? (http.Status != 0 ? "http_" + http.Status.ToString(CultureInfo.InvariantCulture) : "network"),
                http.Status,
                refundable,
                e);
        }

        // These exception types mean the server was never reached, so they share the stable
        // "network" code.
        bool transport = e is System.Net.Http.HttpRequestException || e is TimeoutException || e is System.IO.IOException;
        // Other failures keep their message as the code. Status 0 still makes them Unavailable, so
        // any non-HTTP failure triggers the offline skip.
        return new SchoolApiException(transport ? "network" : e.Message, 0, null, e);
    }
}

/// <summary>School identifier classification, the one rule shared by live search and offline
/// cache search.</summary>
/// <param name="Number">The phone or credential to look up as a unit, or "" for a name query.</param>
/// <param name="PeopleField">The offline people field this query indexes, or "" when nothing
/// indexes this query.</param>
/// <param name="PeopleValues">The values to look up in PeopleField.</param>
public sealed record SchoolPosQueryPlan(
    string Number, string PeopleField, IReadOnlyList<string> PeopleValues);

/// <summary>Result of a school POS search.</summary>
/// <param name="Account">The matching billing account, or null if none matches.</param>
/// <param name="Families">Billing families matching the query.</param>
/// <param name="FamiliesTotal">Billing families matching the query before the device row limit.</param>
/// <param name="NameSearchDenied">True when staff scope had no searchable families.</param>
public sealed record SchoolPosSearchResult(
    SchoolPosAccount? Account, IReadOnlyList<SchoolContactFamily> Families,
    int FamiliesTotal, bool NameSearchDenied = false);
