/*
 * Delivery progress steps and the three states a step can be shown in.
 */
namespace Garvora.Business.Delivery;

public enum DeliveryStep { Assigned, Picked, Onway, Delivered }
public enum DeliveryStepState { Done, Current, Pending }
