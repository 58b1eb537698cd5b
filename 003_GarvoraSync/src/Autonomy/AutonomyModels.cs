/*
 * Immutable records carry time anchors, command bodies, command specs and new-staff data, and the
 * two ToMap methods turn records into case-sensitive dictionaries keyed by camelCase names.
 */
namespace Garvora.Sync.Autonomy;

public sealed record TimeAnchor(
    long ServerTimeSec,
    string BootId,
    long MonoMs)
{
    public Dictionary<string, object?> ToMap() =>
        new(StringComparer.Ordinal)
        {
            ["serverTimeSec"] = ServerTimeSec,
            ["bootId"] = BootId,
            ["monoMs"] = MonoMs,
        };
}

public sealed record V2Body(
    string Doc,
    long? AmountMinor = null,
    bool? NoReceipt = null,
    long? DiscountBp = null)
{
    /// <summary>
    /// Optional fields are added only when they hold a value, so a missing field has no key at all
    /// rather than a null entry. For example, V2Body("x", AmountMinor: 500) maps to just doc and
    /// amountMinor.
    /// </summary>
    public Dictionary<string, object?> ToMap()
    {
        Dictionary<string, object?> body = new(StringComparer.Ordinal)
        {
            ["doc"] = Doc,
        };
        if (AmountMinor is { } amount)
        {
            body["amountMinor"] = amount;
        }

        if (NoReceipt is { } noReceipt)
        {
            body["noReceipt"] = noReceipt;
        }

        if (DiscountBp is { } discountBp)
        {
            body["discountBp"] = discountBp;
        }

        return body;
    }
}

/// <summary>
/// When omitted, Deps and BaseVersion are null and Fact is false.
/// </summary>
public sealed record V2CommandSpec(
    string OperationId,
    string Type,
    string TargetKind,
    string TargetId,
    long Seq,
    long CreatedAtMs,
    IReadOnlyDictionary<string, object?> Payload,
    IReadOnlyList<string>? Deps = null,
    string? BaseVersion = null,
    bool Fact = false);

/// <summary>
/// PersonGeneration and PinVersion both start at 1 when not given.
/// </summary>
public sealed record NewStaff(
    string LocalStaffId,
    string Name,
    string Email,
    RoleRef Role,
    IReadOnlyDictionary<string, object?> Rights,
    IReadOnlyList<DeviceRef> Devices,
    long Exp,
    long SyncUntil,
    long PersonGeneration = 1,
    long PinVersion = 1);
