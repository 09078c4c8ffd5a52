// Stand-in for the Allatra report framework (Allatra.Skia): only what the host and the sample call.
using Allatra.Elements;
using SkiaSharp;

namespace Allatra.Skia;

/// <summary>
/// Draws a report's pages on a Skia canvas, in page points.
/// </summary>
public sealed class SkiaReportRenderer
{
    /// <summary>
    /// Fill of the page box.
    /// </summary>
    public SKColor Background { get; set; } = SKColors.White;

    /// <summary>
    /// Colour of the text.
    /// </summary>
    public SKColor Foreground { get; set; } = SKColors.Black;

    /// <summary>
    /// Fills the page box with <see cref="Background"/> and draws each text block of page
    /// <paramref name="pageIndex"/> (counting from 0) in <see cref="Foreground"/>.
    /// </summary>
    public void RenderPage(Report report, int pageIndex, SKCanvas canvas)
    {
        using var background = new SKPaint { Color = Background };
        canvas.DrawRect(0, 0, report.PageWidth, report.PageHeight, background);
        using var foreground = new SKPaint { Color = Foreground, IsAntialias = true };
        foreach (var text in report.Pages[pageIndex].Children.OfType<TextBlock>())
        {
            using var font = new SKFont(SKTypeface.Default, text.FontSize);
            // Skia places text by its baseline, the block by its top.
            canvas.DrawText(text.Text ?? "", text.Left, text.Top + text.FontSize, SKTextAlign.Left, font, foreground);
        }
    }
}
