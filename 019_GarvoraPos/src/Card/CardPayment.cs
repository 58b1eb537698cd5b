using System;
using System.Text.Json.Nodes;
namespace Garvora.Pos.Card;
/// <summary>
/// Parsed <c>pos.terminal-charge.request</c> response.
/// </summary>
public sealed record TerminalChargeResult(
    string? Outcome = null,
    string? TransactionId = null,
    string? AuthCode = null,
    string? Rrn = null,
    string? CardBrand = null,
    string? Last4 = null,
    string? EntryMode = null,
    string? DeclineReason = null,
    bool Manual = false,
    long TipMinor = 0,
    bool TipUnknown = false)
{
    /// <summary>
    /// Parses a charge response; tipMinor is in minor units.
    /// </summary>
    public static TerminalChargeResult? FromJson(JsonNode? node)
    {
        // Anything other than a JSON object, including null, an array or a bare value, yields null
        // rather than a result with default fields.
        if (node is not JsonObject o) return null;
        // Each field is read through CardJson by its camelCase key; the argument order must match
        // the record's positional parameters, since two swapped strings of the same type would
        // still compile.
        return new TerminalChargeResult(
            CardJson.Str(o, "outcome"),
            CardJson.Str(o, "transactionId"),
            CardJson.Str(o, "authCode"),
            CardJson.Str(o, "rrn"),
            CardJson.Str(o, "cardBrand"),
            CardJson.Str(o, "last4"),
            CardJson.Str(o, "entryMode"),
            CardJson.Str(o, "declineReason"),
            CardJson.Bool(o, "manual"),
            CardJson.Long(o, "tipMinor"),
            CardJson.Bool(o, "tipUnknown"));
    }
}
/// <summary>
/// Parsed <c>pos.terminal-transaction.status.request</c> response
/// (a lookup on the same transaction id).
/// <c>inProgress</c> means the terminal is still busy with the transaction.
/// </summary>
public sealed record TerminalTransactionStatus(
    bool Found = false,
    string? Outcome = null,
    string? TransactionId = null,
    long TipMinor = 0,
    bool TipUnknown = false,
    bool InProgress = false)
{
    public static TerminalTransactionStatus? FromJson(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        // Found defaults to false, so a lookup whose response has no found flag reads as not found
        // even when other fields are set.
        return new TerminalTransactionStatus(
            CardJson.Bool(o, "found"),
            CardJson.Str(o, "outcome"),
            CardJson.Str(o, "transactionId"),
            CardJson.Long(o, "tipMinor"),
            CardJson.Bool(o, "tipUnknown"),
            CardJson.Bool(o, "inProgress"));
    }
}
/// <summary>
/// A tip amount in minor units; <see cref="Unknown"/> marks a tip whose value
/// is not known. <see cref="Of"/> clamps negative amounts to zero.
/// </summary>
public sealed record ReaderTip(long Minor = 0, bool Unknown = false)
{
    /// <summary>
    /// Shared instance of a known tip of zero.
    /// </summary>
    public static ReaderTip None { get; } = new(Minor: 0, Unknown: false);

    /// <summary>
    /// Negative amounts become 0, e.g. Of(-50, false) gives Minor 0, while the unknown flag is kept
    /// as given, so a tip can be 0 and still marked unknown.
    /// </summary>
    public static ReaderTip Of(long minor, bool unknown) => new(Math.Max(0, minor), unknown);
}
/// <summary>
/// Parsed <c>pos.terminal-info.request</c> response describing the
/// terminal (host/port are not part of it).
/// </summary>
public sealed record TerminalInfo(
    string? Vendor = null,
    string? Model = null,
    string? Serial = null,
    string? MerchantId = null,
    string? TerminalId = null,
    string? Connectivity = null)
{
    public static TerminalInfo? FromJson(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        return new TerminalInfo(
            CardJson.Str(o, "vendor"),
            CardJson.Str(o, "model"),
            CardJson.Str(o, "serial"),
            CardJson.Str(o, "merchantId"),
            CardJson.Str(o, "terminalId"),
            CardJson.Str(o, "connectivity"));
    }
}

/// <summary>
/// Per-terminal outcome of a request sent to several terminals:
/// <see cref="Error"/> holds the readable error text for a failed terminal.
/// </summary>
public sealed record TerminalOutcome<T>(
    bool Ok,
    bool Skipped = false,
    T? Result = null,
    string? Error = null)
    where T : class;
