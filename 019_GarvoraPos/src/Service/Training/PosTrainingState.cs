using System.Text.Json;

namespace Garvora.Pos.Service.Training;

/// <summary>One completed training sale: {"At","Total","Method","Lines"}.</summary>
public sealed record PosTrainingSale(string At, double Total, string Method, int Lines);

/// <summary>Who started the run: {"Sub","Name"}.</summary>
public sealed record PosTrainingBy(string Sub, string Name);

/// <summary>The persisted session:
/// {"Since","By":{"Sub","Name"},"Sales":[{"At","Total","Method","Lines"}]}.</summary>
public sealed record PosTrainingState(
    string Since, PosTrainingBy By, IReadOnlyList<PosTrainingSale> Sales);

/// <summary>The training summary: sales made and their total.</summary>
public readonly record struct PosTrainingSummary(int Count, double Total);
