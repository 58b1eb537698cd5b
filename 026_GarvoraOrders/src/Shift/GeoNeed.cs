namespace Garvora.Orders.Shift;

/// <summary> Intermediate state of Shift state machine</summary>
public enum GeoNeed { None, IfGranted, Required }
