// Stand-in for a user's report project: the code-behind of InvoiceReport.xaml and its design data.
using Allatra.Core.Abstractions;
using Allatra.Elements;
using Allatra.Skia;
using SkiaSharp;

namespace SampleReports;

/// <summary>
/// Design-time data for <see cref="InvoiceReport"/>.
/// </summary>
public sealed class InvoiceData
{
    /// <summary>
    /// The customer named in the report's title.
    /// </summary>
    public string Customer { get; set; } = "Contoso Ltd.";
}

/// <summary>
/// The code-behind of InvoiceReport.xaml.
/// </summary>
public sealed class InvoiceReport : Report
{
    /// <summary>
    /// The element named Title in the XAML, filled by <see cref="__BindNames"/>.
    /// </summary>
    public TextBlock? Title;

    /// <summary>
    /// A report with no data.
    /// </summary>
    public InvoiceReport()
    {
    }

    /// <summary>
    /// A report over <paramref name="data"/>.
    /// </summary>
    public InvoiceReport(InvoiceData data) => DataContext = data;

    /// <summary>
    /// Colours the text in the invoice's ink.
    /// </summary>
    public static void Initialize(SkiaReportRenderer renderer) => renderer.Foreground = SKColors.DarkBlue;

    private void __BindNames(IReadOnlyDictionary<string, IReportObject> names) =>
        Title = names.GetValueOrDefault("Title") as TextBlock;
}

/// <summary>
/// The project's one bootstrap: every report of it is drawn on paper of this colour.
/// </summary>
public sealed class SampleBootstrap : IReportBootstrap
{
    /// <summary>
    /// Sets the page colour.
    /// </summary>
    public static void Initialize(SkiaReportRenderer renderer) => renderer.Background = SKColors.Ivory;
}
