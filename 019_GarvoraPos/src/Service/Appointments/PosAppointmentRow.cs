namespace Garvora.Pos.Service.Appointments;

/// <summary>
/// Projection onto only the appointment bits the POS renders: id, opening
/// time, patient label, service + provider ids, and a done flag.
/// </summary>
public sealed record PosAppointmentRow(
    string Id,
    string Start,
    string Name,
    string Service,
    string Provider,
    bool   Done);
