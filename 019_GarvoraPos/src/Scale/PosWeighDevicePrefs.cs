namespace Garvora.Pos.Scale;

/// <summary>Per-user switch: auto-confirm the POS weigh dialog once the scale
/// holds a stable reading. One flag-file line under <c>%LocalAppData%</c>.</summary>
public static class PosWeighDevicePrefs
{
    public static string File { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Garvora", "Pos", "weigh-auto-confirm");

    public static bool LoadAuto()
    {
        // Only a file whose trimmed text is "1" turns the switch on; a missing file or any other
        // content means off.
        try { return System.IO.File.Exists(File) && System.IO.File.ReadAllText(File).Trim() == "1"; }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        return false;
    }

    public static void SaveAuto(bool on)
    {
        try
        {
            // WriteAllText does not create folders, so the directory is made first.
            Directory.CreateDirectory(Path.GetDirectoryName(File)!);
            System.IO.File.WriteAllText(File, on ? "1" : "0");
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
