/*
 * Four table states, with WaiterCall kept next to Free, Occupied and Reserved.
 */
namespace Garvora.Orders.Hall;

public enum TableStatus { Free, Occupied, Reserved, WaiterCall }
