/*
 * Checks the host's rules without drawing anything. It covers how PreviewTileGrid cuts a page into
 * tiles, the defaults and errors of CommandLine, and how ReportActivator picks the bootstrap,
 * builds a report from design data and hands it its named elements. Small nested types serve as
 * the bootstraps and as a report that records what it receives.
 */
using Allatra.Core.Abstractions;
using Allatra.Elements;
using Allatra.Skia;

namespace Allatra.PreviewHost.Tests;

public class TileGridTests
{
    [Theory]
    // A page edge on a tile boundary adds no empty column or row.
    [InlineData(1024f, 1024f, 2f, 4, 1024f, 1024f)]
    // Edge tiles are clipped to the page.
    [InlineData(595f, 842f, 2f, 4, 595f, 842f)]
    // A page no larger than one tile is one cell spanning it.
    [InlineData(595f, 842f, 1f, 1, 595f, 842f)]
    public void CoversThePageAndNoMore(float width, float height, float scale, int count, float right, float bottom)
    {
        // A 1024-pixel tile at scale 2 spans 512 points. So 1024 points splits into exactly 2 by
        // 2, 595 by 842 also gives 2 by 2 with the last cell cut at the page edge, and at scale 1
        // one tile covers the page.
        var cells = PreviewTileGrid.Cover(width, height, scale);

        Assert.Equal(count, cells.Count);
        Assert.Equal((right, bottom), (cells[^1].Right, cells[^1].Bottom));
        // Every cell starts on the tile grid, at its column and row times the tile side in points.
        Assert.All(cells, cell => Assert.Equal((cell.Column * PreviewTileGrid.TileSidePx / scale, cell.Row * PreviewTileGrid.TileSidePx / scale), (cell.Left, cell.Top)));
    }

    [Fact]
    public void NonPositiveSizeHasNoCells() =>
        Assert.Empty(PreviewTileGrid.Cover(0f, 842f, 1f));
}

public class CommandLineTests
{
    [Fact]
    public void ScaleAndPageDefaultToTwoAndOne()
    {
        var request = CommandLine.Parse(["--assembly", "a.dll", "--xaml", "r.xaml", "--out", "p.png"]);

        // Record equality compares every member, so this also checks that XamlText and Overlays
        // stay null.
        Assert.Equal(new PreviewRenderRequest("a.dll", "r.xaml", "p.png", 2f, 1), request);
    }

    [Fact]
    public void MissingArgumentIsNamed() =>
        Assert.Contains("--xaml", Assert.Throws<ArgumentException>(
            () => CommandLine.Parse(["--assembly", "a.dll", "--out", "p.png"])).Message);
}

public class ReportActivatorTests
{
    public sealed class FirstBootstrap : IReportBootstrap
    {
    }

    public sealed class SecondBootstrap : IReportBootstrap
    {
    }

    public sealed class DataReport : Report
    {
        public DataReport()
        {
        }

        public DataReport(string data) => Data = data;

        public string? Data { get; }

        public IReadOnlyDictionary<string, IReportObject>? Names { get; private set; }

        private void __BindNames(IReadOnlyDictionary<string, IReportObject> names) => Names = names;
    }

    [Fact]
    public void TwoBootstrapsAreBothNamed()
    {
        // The type-list overload takes two bootstraps without needing an assembly; finding more
        // than one throws, and the message names each.
        var exception = Assert.Throws<InvalidOperationException>(() => ReportActivator.InvokeBootstrap(
            [typeof(FirstBootstrap), typeof(SecondBootstrap)], new SkiaReportRenderer()));

        Assert.Contains(nameof(FirstBootstrap), exception.Message);
        Assert.Contains(nameof(SecondBootstrap), exception.Message);
    }

    [Fact]
    public void TypeWhoseInterfacesCannotLoadIsSkipped()
    {
        var found = ReportActivator.FilterByInterface(
            [typeof(SecondBootstrap), typeof(FirstBootstrap)],
            typeof(IReportBootstrap),
            type => type == typeof(SecondBootstrap) ? throw new TypeLoadException() : type.GetInterfaces());

        Assert.Equal([typeof(FirstBootstrap)], found);
    }

    [Fact]
    public void DesignInstanceGoesToTheMatchingConstructorElseToDataContext()
    {
        var viaConstructor = (DataReport)ReportActivator.Create(typeof(DataReport), "invoice");
        // There is no int constructor, so 42 goes to DataContext, while the string matches the
        // string constructor.
        var viaDataContext = (DataReport)ReportActivator.Create(typeof(DataReport), 42);

        Assert.Equal(("invoice", null), (viaConstructor.Data, viaConstructor.DataContext));
        Assert.Equal((null, (object)42), (viaDataContext.Data, viaDataContext.DataContext));
    }

    [Fact]
    public void TypeThatIsNotAReportIsRefused() =>
        Assert.Throws<InvalidOperationException>(() => ReportActivator.Create(typeof(SecondBootstrap), null));

    [Fact]
    public void PrivateBindNamesReceivesTheNames()
    {
        var report = new DataReport();
        var names = new Dictionary<string, IReportObject> { ["Title"] = new TextBlock() };

        ReportActivator.BindNames(report, names);

        // The private __BindNames receives this very dictionary.
        Assert.Same(names, report.Names);
    }
}
