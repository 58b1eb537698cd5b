namespace Garvora.Business.Salon;

/// <summary>Which record the open day keeps its data in.</summary>
public enum JournalMode { Canon, Doctor }

/// <summary>A small key/value area of the application settings, behind a seam so record handling is testable without the settings service.</summary>
public interface ISalonLocalCache
{
    string? Peek(string key);
    /// <summary>
    /// Values are nullable both ways, in Peek and in Put.
    /// </summary>
    void Put(string key, string? value);
}
