using System.Runtime.InteropServices;

namespace Garvora.UI.Controls;

public static partial class TouchKeyboard
{
    /// <summary>The shell's input pane coclass (<c>CLSID_FrameworkInputPane</c>), created as <see cref="IFrameworkInputPane"/>.</summary>
    [ComImport, Guid("D5120AA3-46BA-44C5-822D-CA8092C1FC72")]
    private class FrameworkInputPane { }

    /// <summary>The touch keyboard host coclass, created as <see cref="ITipInvocation"/>; it does not launch TabTip.</summary>
    [ComImport, Guid("4CE576FA-83DC-4F88-951C-9D0782B4E376")]
    private class UIHostNoLaunch { }
}
