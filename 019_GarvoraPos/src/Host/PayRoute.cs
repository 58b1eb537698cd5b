namespace Garvora.Pos.Host;

/// <summary>Where a pay request goes.</summary>
public enum PayRoute {
    /// <summary>
    /// Ignore drops the pay request; CardBusy answers it because a card charge is already in
    /// flight, matching ICheckoutPorts.CardBusy.
    /// </summary>
    Ignore,
    CardBusy,
    Terminal,
    Proceed,
}
