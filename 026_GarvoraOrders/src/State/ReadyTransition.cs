/*
 * Two directions of a ready-state change: becoming ready, or leaving it.
 */
namespace Garvora.Orders.State;

public enum ReadyTransition { BecameReady, LeftReady }
