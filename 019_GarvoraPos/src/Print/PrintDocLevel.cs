namespace Garvora.Pos.Print;

/// <summary>Where a print document override lives: the point's own <c>docs</c> (also called the
/// global level), a workspace's or a device's (wire names in <see cref="PrintDocLevels"/>).</summary>
public enum PrintDocLevel { Point, Workspace, Device, Global = Point }
