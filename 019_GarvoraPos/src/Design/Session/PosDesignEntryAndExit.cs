using Garvora.Pos.Design.Model;

namespace Garvora.Pos.Design.Session;

/// <summary>
/// Inputs for the design entry guard.
/// </summary>
/// <param name="Ticket">Current ticket state.</param>
/// <param name="PaymentOpen">Payment modal state.</param>
/// <param name="DeviceBusy">Device command/state busy flag.</param>
/// <param name="CanPublish">Publisher availability for save-to-till route.</param>
/// <param name="SeniorApproved">Senior approval already confirmed by caller.</param>
public sealed record PosDesignEntryState(
    PosDesignTicketState Ticket,
    bool PaymentOpen,
    bool DeviceBusy,
    bool CanPublish,
    bool SeniorApproved = false);

/// <summary>
/// Result returned when designer mode exits.
/// </summary>
/// <param name="Kind">How user closed designer.</param>
/// <param name="Save">Save request when draft was saved or published.</param>
/// <param name="Draft">Draft that should remain effective after local save.</param>
public sealed record PosDesignExitResult(
    PosDesignExitKind Kind,
    PosDesignSaveRequest? Save = null,
    PosDesignDraft? Draft = null);
