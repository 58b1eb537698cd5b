using System.Diagnostics;

namespace Garvora.Core.Telemetry;

/// <summary>
/// A .NET stack as telemetry frames, one a line: <c>at Ns.Type.Method (file:line)</c> where the
/// file is known, <c>at Ns.Type.Method</c> otherwise.
/// </summary>
public static class DotNetStack
{
    /// <summary>Null for an exception that was never thrown.</summary>
    public static string? Format(Exception error)
    {
        var frames = new StackTrace(error, fNeedFileInfo: true).GetFrames();
        if (frames.Length == 0) return null;
        var lines = new List<string>(frames.Length);
        foreach (var frame in frames)
        {
            var method = frame.GetMethod();
            if (method is null) continue;
            var fn = (method.DeclaringType?.FullName is { } type ? type + "." : "") + method.Name;
            var file = frame.GetFileName();
            var line = frame.GetFileLineNumber();
            lines.Add(!string.IsNullOrEmpty(file) && line > 0 ? $"at {fn} ({file}:{line})" : $"at {fn}");
        }
        return lines.Count == 0 ? null : string.Join('\n', lines);
    }
}
