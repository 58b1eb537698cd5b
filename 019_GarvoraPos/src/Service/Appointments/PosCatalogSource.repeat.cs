namespace Garvora.Pos.Service.Appointments;

// Repeat of ProviderOffering in PosAppointmentCheckout.cs (same members); left out of the build.
/// <summary>
/// One (service, optional price override, allowed location ids) tuple.
/// </summary>
public sealed record ProviderOffering(
    string ServiceItemId,
    long?  PriceMinor,
    IReadOnlyList<string> LocationIds);
