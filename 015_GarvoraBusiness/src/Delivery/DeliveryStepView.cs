namespace Garvora.Business.Delivery;

/// <summary>שלב במסירה, מצבו, ומועדו במילישניות אם ידוע.</summary>
public sealed record DeliveryStepView(DeliveryStep Step, DeliveryStepState State, long? AtMs = null);
