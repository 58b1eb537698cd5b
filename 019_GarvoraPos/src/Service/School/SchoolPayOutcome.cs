/*
 * Immutable result of a school payment run, with optional error, fiscal verdict and receipt.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Orders.Pay;
using Garvora.Pos.Money;
namespace Garvora.Pos.Service.School;

/// <summary>
/// Only Ok is required; every other field defaults to null or false.
/// </summary>
public sealed record SchoolPayOutcome(
    bool Ok, string? Error = null, bool Queued = false, FiscalOutcome? Fiscal = null, Receipt? Receipt = null,
    bool MovementFailed = false);
