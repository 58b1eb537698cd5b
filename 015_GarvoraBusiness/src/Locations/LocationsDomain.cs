using System;
using System.Collections.Generic;
using Garvora.Business.Data;

namespace Garvora.Business.Locations;

// One dated exception to the regular schedule. Times stay blank where the day is closed.
public sealed record ScheduleException(
    string Id = "",
    string Date = "",
    string TimeFrom = "",
    string TimeTo = "",
    bool IsClosed = false);

public sealed record TelegramShopDraft(bool Enabled = false, string BotToken = "", string BotUsername = "");
public sealed record MarketplaceDraft(bool Embedding = false, bool SupplierShop = false);
public sealed record KioskDraft(
    bool Enabled        = false,
    bool RequirePayment = false,
    bool PayAtCounter   = true,
    bool AskName        = false,
    bool TipPrompt      = false,
    string IdleTimeoutSec = "",
    string ExitPin      = "");

// One gateway's state: whether it is on, and whether it runs in "test" or "live" mode.
public sealed record PaymentProviderState(bool Enabled = false, string Mode = "test");
public sealed record PaymentsDraft(
    bool OnlineEnabled = false,
    IReadOnlyDictionary<string, PaymentProviderState>? Providers = null)
{
    /// <summary>
    /// Null replaces with an empty map, so Providers is never null and Equals and GetHashCode can
    /// read it without a check.
    /// </summary>
    public IReadOnlyDictionary<string, PaymentProviderState> Providers { get; init; } =
        Providers ?? new Dictionary<string, PaymentProviderState>();

    /// <summary>
    /// Records compare dictionaries by reference, so this compares the provider maps by content
    /// through Wire.SameMap instead.
    /// </summary>
    public bool Equals(PaymentsDraft? o) =>
        o is not null && OnlineEnabled == o.OnlineEnabled && Wire.SameMap<PaymentProviderState>(Providers, o.Providers);

    /// <summary>
    /// Hashes only the provider count, so drafts that Equals treats as equal always get the same
    /// hash.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(OnlineEnabled, Providers.Count);
}
