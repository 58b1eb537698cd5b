namespace Garvora.Orders.State;

/// <summary>
/// The orders monitor's behaviour switches. Each host passes the values it needs.
/// </summary>
/// <param name="ShowsOrdersAwaitingAcceptance"><c>true</c> when the host also presents
/// awaiting-acceptance orders.</param>
/// <param name="PollWhenNoLiveFeed">Whether polling runs while no live feed is attached.</param>
/// <param name="ConfirmWithCanon">Whether optimistic mutations get confirmed against the REST canon
/// instead of trusting the local prediction outright.</param>
/// <param name="CheckWriterTrust">Whether an unknown writer identity must be re-verified before the
/// monitor trusts its claims.</param>
/// <param name="PersistRejectedActions">Whether rejected mutations are recorded after the board has
/// moved on.</param>
public sealed record OrdersMonitorOptions(bool ShowsOrdersAwaitingAcceptance = false, bool PollWhenNoLiveFeed = true, bool ConfirmWithCanon = true, bool CheckWriterTrust = true, bool PersistRejectedActions = false);
