namespace Garvora.Pos.Taking.LineStaff;

/// <summary>The staff role a ticket line takes: the provider of a service or the seller of goods.</summary>
public enum LineStaffRole { Seller, Provider }
