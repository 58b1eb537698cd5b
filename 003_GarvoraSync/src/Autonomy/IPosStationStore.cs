namespace Garvora.Sync.Autonomy;

/// <summary>
/// Local persistence for the POS station state.
/// </summary>
public interface IPosStationStore
{
    /// <summary>
    /// The station state is stored as a single JSON text.
    /// </summary>
    string Load();
    void Save(string json);
    void Delete();
}
