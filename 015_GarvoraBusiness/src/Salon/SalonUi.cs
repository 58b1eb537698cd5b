namespace Garvora.Business.Salon;

/// <summary>Состояние журнала салона: день + загруженные резервации дня + специалисты/каталог.</summary>
public sealed record SalonUi
{
    public bool Loading { get; init; }
    public string LocationId { get; init; } = "";
    public string Domain { get; init; } = "";
    public DateOnly Day { get; init; }
    public IReadOnlyDictionary<string, Reservation> Reservations { get; init; } = new Dictionary<string, Reservation>();
    public IReadOnlyList<SalonSpecialist> Specialists { get; init; } = Array.Empty<SalonSpecialist>();
    public IReadOnlyList<ServiceItem> Services { get; init; } = Array.Empty<ServiceItem>();
    public string? Error { get; init; }

    /// <summary>Режим врача: карточки резерваций из <see cref="BusyIds"/> не открываются, смена статуса
    /// дополнительно проверяется <see cref="DoctorSchedule.MayMark"/>.</summary>
    public bool DoctorMode { get; init; }
    /// <summary>Резервации, закрытые для режима врача.</summary>
    public IReadOnlySet<string> BusyIds { get; init; } = new HashSet<string>();
    public string MySub { get; init; } = "";

    /// <summary>
    /// Outside doctor mode every card opens. In doctor mode only cards that are not in BusyIds
    /// open.
    /// </summary>
    public bool CanOpen(Reservation r) => !DoctorMode || !BusyIds.Contains(r.Id);
    /// <summary>
    /// In doctor mode a status change needs two things: the booking must not be busy, and MayMark
    /// must approve it for MySub. Outside doctor mode every status passes, leaving CardActions to
    /// limit the choices.
    /// </summary>
    public bool AllowsStatus(Reservation r, string status) => !DoctorMode || (!BusyIds.Contains(r.Id) && DoctorSchedule.MayMark(MySub, r, status));
}
