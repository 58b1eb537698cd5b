namespace Garvora.Business.Notify;

/// <summary>Which kind of notice to show.</summary>
public enum PushKind { Reservation, Order, Lead }
