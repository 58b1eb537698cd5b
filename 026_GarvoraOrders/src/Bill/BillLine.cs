using Garvora.Auth.Http;
using Garvora.Auth.Payments;
using Garvora.Core.Models;

namespace Garvora.Orders.Bill;

/// <summary>One batch line of a bill.</summary>
public sealed record BillLine(string LineId, string Name, string Options, string Note, double Quantity, bool SoldByWeight, double LineTotal);
