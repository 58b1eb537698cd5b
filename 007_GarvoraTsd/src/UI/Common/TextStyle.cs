namespace Garvora.Tsd.UI.Common;

/// <summary>Keys of the theme's text styles (Garvora.Text.*), as <see cref="TsdUx.Text"/> takes them.</summary>
public static class TextStyle
{
    public const string Body = "Garvora.Text.Body";
    public const string Caption = "Garvora.Text.Caption";
}
