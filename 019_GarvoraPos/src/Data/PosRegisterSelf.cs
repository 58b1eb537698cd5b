using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Data
{
    // Dit werkstation: wie het is, en wat het bij een touch in het register meegeeft.
    //
    // `KeepIds` is gezet wanneer een vol register plaats mag maken door een stil
    // werkstation weg te drukken; de ids erin worden nooit weggedrukt.
    public sealed record PosRegisterSelf(
        string DeviceId,
        string? DeviceName = null,
        string? StationId = null,
        string? ShiftBy = null,
        JsonObject? Device = null,
        IReadOnlyCollection<string>? KeepIds = null,
        JsonObject? Settings = null,
        JsonObject? Update = null);
}
