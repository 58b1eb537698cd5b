/*
 * Two cancel outcomes: Allowed, or AskManager; there is no third value.
 */
namespace Garvora.Orders.Hall;

public enum OrderCancelPermission { Allowed, AskManager }
