namespace Garvora.Business.Salon;

public sealed partial class SalonController
{
    /// <summary>
    /// Reads the open location's journal again (cache first, then fresh). A response for a location
    /// the user has left is dropped; a journal without reservations keeps the board already shown.
    /// </summary>
    private async Task ReloadAsync(CancellationToken ct = default)
    {
        var locationId = Ui.LocationId;
        if (locationId.Length == 0) return;
        await _repo.LoadJournalAsync(locationId, j =>
        {
            if (Ui.LocationId != locationId) return;
            Update(u => u with
            {
                Loading = false,
                Reservations = j.Reservations ?? u.Reservations,
                DoctorMode = j.Mode == JournalMode.Doctor,
                BusyIds = j.BusyIds,
                MySub = j.Sub,
                Error = j.Error,
            });
        }, ct).ConfigureAwait(false);
    }
}
