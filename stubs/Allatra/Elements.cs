// Stand-in for the Allatra report framework (Allatra.Elements): only what the host and the sample call.
using Allatra.Elements.Base;

namespace Allatra.Elements;

/// <summary>
/// A report: its pages and their size in points, A4 unless the XAML says otherwise.
/// </summary>
public class Report : ReportObject
{
    /// <summary>
    /// Page width in points.
    /// </summary>
    public float PageWidth { get; set; } = 595f;

    /// <summary>
    /// Page height in points.
    /// </summary>
    public float PageHeight { get; set; } = 842f;

    /// <summary>
    /// The pages, in order.
    /// </summary>
    public List<Page> Pages { get; } = new();
}

/// <summary>
/// One page and the elements drawn on it.
/// </summary>
public class Page : ReportObject
{
    /// <summary>
    /// The elements on the page, in drawing order.
    /// </summary>
    public List<ReportObject> Children { get; } = new();
}

/// <summary>
/// One line of text whose top-left corner sits at <see cref="Left"/>, <see cref="Top"/> in page points.
/// </summary>
public class TextBlock : ReportObject
{
    /// <summary>
    /// Distance from the page's left edge, in points.
    /// </summary>
    public float Left { get; set; }

    /// <summary>
    /// Distance from the page's top edge, in points.
    /// </summary>
    public float Top { get; set; }

    /// <summary>
    /// Font size in points.
    /// </summary>
    public float FontSize { get; set; } = 12f;

    /// <summary>
    /// The text drawn.
    /// </summary>
    public string? Text { get; set; }
}
