using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garvora.Platform.Notifications;

public sealed record NotificationActivation(IReadOnlyDictionary<string, string> Data, string Action)
{
    public string? EventId => Data.TryGetValue("eventId", out var v) ? v : null;
    /// <summary>
    /// Falls back to the short "t" key when "type" is absent.
    /// </summary>
    public string? Type => Data.TryGetValue("type", out var v) ? v : (Data.TryGetValue("t", out var tv) ? tv : null);
}
/// <summary>
/// <c>ownerId</c> входит в «отпечаток идентичности», так что смена владельца — перерегистрация.
/// </summary>
public sealed record PushIdentity(string Key, string OwnerId)
{
    /// <param name="sub">Стабильный ключ аккаунта на облаке (<c>'sub'</c>).</param>
    public static PushIdentity Of(string cloud, string brand, string ownerId, string sub)
    {
        // Fields are joined with '|', e.g. a, b, o, s give "a|b|o|s"; a part that already contains
        // '|' can make two identities look the same.
        const char sep = (char)124; // '|'
        return new PushIdentity(string.Join(sep, new[] { cloud, brand, ownerId, sub }), ownerId);
    }
}
