/*
 * Closed set of schedule fetch outcomes. The private constructor allows only the three nested
 * records, which LoadAsync switches over. Doctor is true for any access value except "full".
 */
using System.Text.Json;

namespace Garvora.Business.Salon;

public abstract record DoctorScheduleResult
{
    private DoctorScheduleResult()
    {
    }

    public sealed record Ok(string Access, string Sub, IReadOnlyDictionary<string, IReadOnlyDictionary<string, Reservation>> Locations, IReadOnlySet<string> BusyIds) : DoctorScheduleResult
    {
        public bool Doctor => Access != "full";
    }

    public sealed record Unsupported : DoctorScheduleResult
    {
        public static readonly Unsupported Instance = new();
    }

    public sealed record Failed(string Message) : DoctorScheduleResult;
}
