namespace Garvora.Orders.Shift;

/// <summary>The shift tab's local prefs, kept in one small file: the date the reminder was dismissed on.</summary>
public sealed class FileShiftPrefs(string path) : IShiftPrefs
{
    public string? ReminderDismissedOn
    {
        get
        {
            try { return File.ReadAllText(path).Trim() is { Length: > 0 } s ? s : null; }
            catch (IOException) { return null; }
        }
        set
        {
            if (value is null) { File.Delete(path); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, value);
        }
    }
}
