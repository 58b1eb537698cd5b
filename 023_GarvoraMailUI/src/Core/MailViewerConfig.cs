namespace Garvora.Mail.UI.Core;

/// <summary>
/// Centralised ICoreWebView2Settings flags for a mail document. Every flag is
/// stated explicitly so the stance is reviewable in one place. Scripting and
/// remote resources are off; messages render inert (TL;DR.MD surfaces D and F).
/// </summary>
public sealed record MailViewerConfig
{
    /// <summary>Script is off; the sanitised document needs none.</summary>
    public bool IsScriptEnabled { get; init; }

    /// <summary>
    /// postMessage has no document-side emitter and the two commands are
    /// handled host-side, so it stays off until one is needed.
    /// </summary>
    public bool IsWebMessageEnabled { get; init; }

    /// <summary>The envelope's injected host pool reaches the document.</summary>
    public bool AreHostObjectsAllowed { get; init; }

    /// <summary>Developer tools are off outside a debug-flavoured build.</summary>
    public bool AreDevToolsEnabled { get; init; }

    /// <summary>
    /// The default menu is replaced with a copy-only one; Save and Print would
    /// write the core profile, everything else navigates.
    /// </summary>
    public bool AreDefaultContextMenusEnabled { get; init; } = true;

    /// <summary>The replacement offers only Copy (and Copy image on an image).</summary>
    public bool CopyOnlyContextMenu { get; init; } = true;

    /// <summary>
    /// Script is off, so alert/confirm/prompt would only softlock the WebView2
    /// on a modal native dialog; they are auto-closed and recorded in the trace.
    /// </summary>
    public bool AreDefaultScriptDialogsEnabled { get; init; }

    /// <summary>Off; the app presents its own progress chrome.</summary>
    public bool IsStatusBarEnabled { get; init; }

    /// <summary>Nothing typed in a message belongs in form fills.</summary>
    public bool IsGeneralAutofillEnabled { get; init; }

    /// <summary>Nothing typed in a message belongs in the password store.</summary>
    public bool IsPasswordAutosaveEnabled { get; init; }

    /// <summary>All keys reach the app; Next/Previous is arrow-bar and wheel.</summary>
    public bool AreBrowserAcceleratorKeysEnabled { get; init; }

    /// <summary>The arrow-bar strips are the gesture.</summary>
    public bool IsSwipeNavigationEnabled { get; init; }

    /// <summary>Fixed zoom steps; sanitised pixel widths rely on it.</summary>
    public bool IsZoomControlEnabled { get; init; }

    /// <summary>Correlation with logs, never a filesystem location.</summary>
    public string ProfileSubfolder { get; init; } = "mail-viewer";

    /// <summary>
    /// Every flag keeps its initializer. Script, web messages, host objects, dev tools, script
    /// dialogs, status bar, autofill, password autosave, accelerator keys, swipe and zoom are all
    /// false. Only the two context-menu flags are true. ProfileSubfolder is "mail-viewer".
    /// </summary>
    public static readonly MailViewerConfig Locked = new();
}
