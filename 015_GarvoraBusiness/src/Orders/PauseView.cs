/*
 * Channels an orders pause can cover, and the three pause modes.
 */
namespace Garvora.Business.Orders;

public enum PauseChannel { DineIn, Pickup, OwnDelivery, Wolt, Glovo, YandexEda }

public enum PauseMode { Closed, Busy, Open }
