using Garvora.Pos.OrderLifecycle;

namespace Garvora.Pos.Remote.Identify;

/// <summary>The rendered support line plus its parts.</summary>
public sealed record PosSupportLine(string Text, string Account, string Location, string Device)
{
    /// <summary>
    /// Location is not required. A line without it still counts as complete.
    /// </summary>
    public bool Complete => Account != null && Device != null;
    public bool AccountMissing => Account == null;
}

/// <summary>
/// Composes the support line a till shows for identified support: the
/// account code head, then the location and device aliases, joined by
/// dots.
/// </summary>
public static class PosSupportTag
{
    /// <param name="accountCode">The account code; only its
    /// <c>.</c>-separated head is used, upper-cased.</param>
    /// <param name="ownerId">The scope of the entity alias.</param>
    /// <param name="locationId">The location id, or null while none is
    /// chosen. An id that yields no alias gives a shorter line rather
    /// than a failure.</param>
    /// <param name="deviceId">The device id.</param>
    public static PosSupportLine Compose(
        string accountCode, string ownerId, string locationId, string deviceId)
    {
        // Example: " ab12.xyz" gives "AB12".
        var acc = string.IsNullOrWhiteSpace(accountCode) ? null : Short(accountCode.Trim().ToUpperInvariant());
        var loc = string.IsNullOrEmpty(locationId) ? null : Alias("loc", ownerId, locationId);
        var dev = Alias("dev", ownerId, deviceId);

        var text = new List<string>(3);
        if (acc != null) text.Add(acc);
        // The location alias appears only next to a device alias. Without one, the line is just
        // the account head.
        if (dev != null) { if (loc != null) text.Add(loc); text.Add(dev); }
        // Location is reported null whenever the device alias is missing, so the parts match the
        // text.
        return new PosSupportLine(string.Join('.', text),
            acc, dev == null ? null : loc, dev);
    }

    /// <summary>The 6-character result of
    /// <see cref="PosCabinetLink.EntityAlias"/>, or null when it does not
    /// produce one.</summary>
    private static string Alias(string kind, string ownerId, string id)
    {
        var a = PosCabinetLink.EntityAlias(kind, ownerId, id);
        // Any result that is not exactly 6 characters counts as no alias.
        return a is { Length: 6 } ? a : null;
    }

    /// <summary>The head of a dotted code.</summary>
    private static string Short(string sc)
    {
        var i = sc.IndexOf('.');
        // A code without a dot is kept whole. A leading dot gives an empty head.
        return i < 0 ? sc : sc[..i];
    }
}
