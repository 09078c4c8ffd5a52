/*
 * Runs the preview host end to end, both through Program.Main with the console captured and
 * through PreviewRenderer directly, and checks the JSON result and the PNG files written.
 * Program.Main is expected to print one JSON document and to return 0 even when the render fails,
 * with the failure reported in errors.
 */
using System.Text.Json;
using SkiaSharp;

namespace Allatra.PreviewHost.Tests;

/// <summary>
/// The sample report project's build output, copied beside the tests.
/// </summary>
internal static class Sample
{
    public static string Assembly => Path.Combine(AppContext.BaseDirectory, "SampleReports.dll");
    public static string Xaml => Path.Combine(AppContext.BaseDirectory, "InvoiceReport.xaml");

    /// <summary>
    /// Each call makes a fresh temp subdirectory, so tests never overwrite each other's PNGs.
    /// </summary>
    public static string NewFolder() => Directory.CreateTempSubdirectory("preview-").FullName;
}

/// <summary>
/// Program.Main swaps the console and the working directory, so these tests run one at a time.
/// </summary>
public class OneShotTests
{
    private static async Task<(int ExitCode, JsonElement Result)> RunMain(params string[] args)
    {
        // The writer is restored in finally, so a throwing Main does not leave later tests writing
        // into this StringWriter.
        var previous = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            var exitCode = await Program.Main(args);
            return (exitCode, JsonDocument.Parse(output.ToString()).RootElement);
        }
        finally
        {
            Console.SetOut(previous);
        }
    }

    [Fact]
    public async Task RendersPageTwoFromRelativePaths()
    {
        var folder = Sample.NewFolder();
        // The relative --assembly, --xaml and --out paths resolve against this folder, so the
        // expected tile path is absolute within it.
        Directory.SetCurrentDirectory(folder);

        var (exitCode, result) = await RunMain(
            "--assembly", Path.GetRelativePath(folder, Sample.Assembly),
            "--xaml", Path.GetRelativePath(folder, Sample.Xaml),
            "--out", "page.png", "--scale", "1", "--page", "2");

        Assert.Equal(0, exitCode);
        Assert.Empty(result.GetProperty("errors").EnumerateArray());
        Assert.Equal(2, result.GetProperty("pageIndex").GetInt32());
        Assert.Equal(2, result.GetProperty("pageCount").GetInt32());
        Assert.Equal(595f, result.GetProperty("pageWidthPt").GetSingle());
        var tile = Assert.Single(result.GetProperty("tiles").EnumerateArray());
        Assert.Equal(Path.Combine(folder, "page.png"), tile.GetProperty("path").GetString());
        using var bitmap = SKBitmap.Decode(Path.Combine(folder, "page.png"));
        // At scale 1 the page is 595 by 842 pixels, which is one tile, so the PNG is written to
        // page.png itself.
        Assert.Equal((595, 842), (bitmap.Width, bitmap.Height));
        // The sample's bootstrap paints the page ivory and its report's Initialize inks the text dark blue.
        Assert.Equal(SKColors.Ivory, bitmap.GetPixel(5, 5));
        // A 150 by 30 pixel window at 40,40 that the test expects the title text to cross.
        var title = from x in Enumerable.Range(40, 150) from y in Enumerable.Range(40, 30) select bitmap.GetPixel(x, y);
        Assert.Contains(SKColors.DarkBlue, title);
    }

    [Theory]
    [InlineData("--out", "--assembly", "SampleReports.dll", "--xaml", "InvoiceReport.xaml")]
    [InlineData("'x'", "--assembly", "SampleReports.dll", "--xaml", "InvoiceReport.xaml", "--out", "p.png", "--page", "x")]
    [InlineData("Missing.dll", "--assembly", "Missing.dll", "--xaml", "InvoiceReport.xaml", "--out", "p.png")]
    [InlineData("Page 3", "--assembly", "SampleReports.dll", "--xaml", "InvoiceReport.xaml", "--out", "p.png", "--page", "3")]
    public async Task FailuresAnswerJsonWithExitCodeZero(string messagePart, params string[] args)
    {
        // The bare file names find the sample from here. Each case expects no tiles, pageIndex 0
        // and one error that contains its first argument; for example, page 3 of the two-page
        // sample is rejected.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);

        var (exitCode, result) = await RunMain(args);

        Assert.Equal(0, exitCode);
        Assert.Empty(result.GetProperty("tiles").EnumerateArray());
        Assert.Equal(0, result.GetProperty("pageIndex").GetInt32());
        var error = Assert.Single(result.GetProperty("errors").EnumerateArray());
        Assert.Contains(messagePart, error.GetProperty("message").GetString());
    }

    [Fact]
    public async Task DefaultScaleCutsTheA4PageIntoFourTiles()
    {
        var output = Path.Combine(Sample.NewFolder(), "page.png");

        var result = await PreviewRenderer.RenderAsync(
            new PreviewRenderRequest(Sample.Assembly, Sample.Xaml, output, 2f, 1), CancellationToken.None);

        // At scale 2 the A4 page is 1190 by 1684 pixels. With 1024-pixel tiles that gives 1024 +
        // 166 across and 1024 + 660 down, listed row by row.
        Assert.Equal(
            new[] { (1024, 1024), (166, 1024), (1024, 660), (166, 660) },
            result.Tiles.Select(tile => (tile.PixelWidth, tile.PixelHeight)));
        // The fourth tile is column 1, row 1.
        Assert.Equal(output.Replace(".png", "_1_1.png"), result.Tiles[3].Path);
        foreach (var tile in result.Tiles)
        {
            using var bitmap = SKBitmap.Decode(tile.Path);
            Assert.Equal((tile.PixelWidth, tile.PixelHeight), (bitmap.Width, bitmap.Height));
        }
    }
}
