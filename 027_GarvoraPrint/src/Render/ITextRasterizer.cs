namespace Garvora.Print.Render;

/// Text measurement and rendering
public interface ITextRasterizer
{
    /// Width of the line in dots
    int Measure(string text, float sizeDots, bool bold);

    /// Draws a single line with the given line height in dots
    MonoBitmap Render(string text, float sizeDots, bool bold, int lineHeightDots);
}
