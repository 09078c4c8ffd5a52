using Allatra.Skia;
using Allatra.Xaml;
using SkiaSharp;

namespace Allatra.PreviewHost;

/// <summary>
/// Renders one page of a report to PNG tiles: loads the report assembly, runs its bootstrap and
/// initializer, loads the XAML into a new report over its design data, and draws each tile.
/// </summary>
public static class PreviewRenderer
{
    /// <summary>
    /// Renders <paramref name="request"/> with an assembly cache of its own.
    /// </summary>
    public static Task<PreviewRenderResult> RenderAsync(PreviewRenderRequest request, CancellationToken cancellationToken) =>
        RenderAsync(request, new PreviewAssemblyCache(), cancellationToken);

    /// <summary>
    /// Renders <paramref name="request"/>, taking the report assembly from
    /// <paramref name="cache"/>. One tile is written to the requested path itself, several beside it
    /// as <c>name_column_row.png</c>. A page outside the report answers a failed result; the token
    /// is checked before each tile.
    /// </summary>
    public static async Task<PreviewRenderResult> RenderAsync(
        PreviewRenderRequest request, PreviewAssemblyCache cache, CancellationToken cancellationToken)
    {
        var assembly = cache.Load(request.AssemblyPath);
        using var overlay = XamlFileOverlayInvoker.TryPush(request.Overlays);
        var xaml = request.XamlText ?? ReportXaml.ReadFile(request.XamlPath);
        var renderer = new SkiaReportRenderer();
        ReportActivator.InvokeBootstrap(assembly, renderer);
        var document = ReportXaml.Parse(xaml);
        var reportType = assembly.GetType(document.ClassName!, throwOnError: true)!;
        ReportActivator.InvokeReportInitializer(reportType, renderer);
        var designInstance = document.DesignInstanceTypeName is { } designTypeName
            ? Activator.CreateInstance(assembly.GetType(designTypeName, throwOnError: true)!)
            : null;
        var report = ReportActivator.Create(reportType, designInstance);
        ReportActivator.BindNames(report, document.Load(report));
        if (request.Page < 1 || request.Page > report.Pages.Count)
        {
            return PreviewRenderResult.Failed(
                $"Page {request.Page} is outside the report's {report.Pages.Count} page(s).");
        }

        var cells = PreviewTileGrid.Cover(report.PageWidth, report.PageHeight, request.Scale);
        var tiles = new List<PreviewTile>();
        foreach (var cell in cells)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var width = (int)Math.Ceiling((cell.Right - cell.Left) * request.Scale);
            var height = (int)Math.Ceiling((cell.Bottom - cell.Top) * request.Scale);
            var path = cells.Count == 1
                ? request.PngOutputPath
                : $"{Path.ChangeExtension(request.PngOutputPath, null)}_{cell.Column}_{cell.Row}.png";
            using (var surface = SKSurface.Create(new SKImageInfo(width, height)))
            {
                surface.Canvas.Scale(request.Scale);
                surface.Canvas.Translate(-cell.Left, -cell.Top);
                renderer.RenderPage(report, request.Page - 1, surface.Canvas);
                using var image = surface.Snapshot();
                using var png = image.Encode(SKEncodedImageFormat.Png, 100);
                await File.WriteAllBytesAsync(path, png.ToArray(), cancellationToken);
            }
            tiles.Add(new PreviewTile(
                cell.Column, cell.Row, cell.Left, cell.Top, cell.Right, cell.Bottom, path, width, height));
        }
        return new PreviewRenderResult(
            tiles, report.PageWidth, report.PageHeight, request.Scale, request.Page, report.Pages.Count, []);
    }
}
