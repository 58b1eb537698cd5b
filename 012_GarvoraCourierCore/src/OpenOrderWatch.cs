using Garvora.Delivery.Models;

namespace Garvora.Courier.Core;

/// <summary>
/// The open-order watcher's state: the opened assignment and its assignment loss.
/// </summary>
public sealed record OpenOrderWatch(OpenedAssignment Opened, AssignmentLoss Loss);
