/*
 * Aggregator channels, the actions sent to them, and the failure kinds an aggregator request can
 * report.
 */
namespace Garvora.Business.Orders;

public enum AggregatorChannel { Wolt, Glovo, YandexEda }

public enum AggregatorAction { Accept, Reject, Ready, Delivered, ConfirmPreorder }

public enum AggregatorFailure { Offline, Session, OwnerOnly, Forbidden, NotConnected, Platform, NotFound, Unavailable, SentNotSaved, Server }
