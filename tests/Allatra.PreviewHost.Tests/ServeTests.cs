/*
 * Checks the serve loop and the pieces it relies on: request lines fed from a string, unsaved XAML
 * and overlays, cancel lines, the cache reloading an assembly whose write time changed, and
 * ParseLine. The answers are read after RunAsync returns, which happens once input has ended and
 * every started render has answered.
 */
using System.Text.Json;

namespace Allatra.PreviewHost.Tests;

public class ServeTests
{
    /// <summary>
    /// Puts PageWidth="1200" before the sample's d:DesignInstance attribute. At scale 1 that is
    /// 1200 by 842 pixels, which makes two 1024-pixel columns in one row, so two tiles.
    /// </summary>
    private static readonly string WideXaml =
        File.ReadAllText(Sample.Xaml).Replace("d:DesignInstance=", "PageWidth=\"1200\" d:DesignInstance=");

    private static string Line(object request) => JsonSerializer.Serialize(request);

    private static async Task<List<JsonElement>> Serve(
        Func<PreviewRenderRequest, CancellationToken, Task<PreviewRenderResult>> render, params string[] lines)
    {
        var output = new StringWriter();
        await new PreviewHostServer(render).RunAsync(
            new StringReader(string.Join("\n", lines)), output, CancellationToken.None);
        return output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => JsonDocument.Parse(line).RootElement).ToList();
    }

    [Fact]
    public async Task AnswersEachLineAndRendersUnsavedXaml()
    {
        var cache = new PreviewAssemblyCache();
        var output = Path.Combine(Sample.NewFolder(), "page.png");

        var answers = await Serve(
            (request, ct) => PreviewRenderer.RenderAsync(request, cache, ct),
            Line(new { id = "wide", assembly = Sample.Assembly, xaml = Sample.Xaml, @out = output, scale = 1, xamlText = WideXaml }),
            Line(new { id = "no-out", assembly = Sample.Assembly, xaml = Sample.Xaml }),
            "not json");

        Assert.True(answers[0].GetProperty("ready").GetBoolean());
        // Renders finish in any order, so answers are keyed by id; the malformed line answers
        // under the empty id.
        var byId = answers.Skip(1).ToDictionary(answer => answer.GetProperty("id").GetString()!, answer => answer.GetProperty("result"));
        Assert.Equal(3, byId.Count);
        Assert.Equal(1200f, byId["wide"].GetProperty("pageWidthPt").GetSingle());
        Assert.Equal(2, byId["wide"].GetProperty("tiles").GetArrayLength());
        Assert.Empty(byId["wide"].GetProperty("errors").EnumerateArray());
        Assert.Single(byId["no-out"].GetProperty("errors").EnumerateArray());
        Assert.Single(byId[""].GetProperty("errors").EnumerateArray());
    }

    [Fact]
    public async Task OverlayIsFoundByPathInAnotherCase()
    {
        var line = Line(new
        {
            id = "overlay", assembly = Sample.Assembly, xaml = Sample.Xaml, scale = 1,
            @out = Path.Combine(Sample.NewFolder(), "page.png"),
            overlays = new Dictionary<string, string> { [Sample.Xaml.ToUpperInvariant()] = WideXaml },
        });

        // The request has no xamlText, so a width of 1200 can only come from the overlay, whose
        // key is the upper-cased path.
        var result = await PreviewRenderer.RenderAsync(PreviewServeProtocol.ParseLine(line).Request!, CancellationToken.None);

        Assert.Equal(1200f, result.PageWidthPt);
    }

    [Fact]
    public async Task CancelAnswersCancelledForThatRenderOnly()
    {
        var answers = await Serve(
            async (request, ct) =>
            {
                // Waits until the token is cancelled; Task.Delay then throws an
                // OperationCanceledException.
                await Task.Delay(Timeout.Infinite, ct);
                throw new InvalidOperationException("not reached");
            },
            Line(new { id = "a", assembly = "a.dll", xaml = "r.xaml", @out = "p.png" }),
            Line(new { id = "unknown", cancel = true }),
            Line(new { id = "a", cancel = true }));

        // Only the ready line and one answer for a are expected: cancelling an unknown id writes
        // nothing, and a cancelled answer carries no result.
        Assert.Equal(2, answers.Count);
        Assert.Equal("a", answers[1].GetProperty("id").GetString());
        Assert.True(answers[1].GetProperty("cancelled").GetBoolean());
        Assert.False(answers[1].TryGetProperty("result", out _));
    }

    [Fact]
    public void CacheLoadsTheAssemblyAgainWhenItIsRebuilt()
    {
        var path = Path.Combine(Sample.NewFolder(), "SampleReports.dll");
        File.Copy(Sample.Assembly, path);
        var cache = new PreviewAssemblyCache();

        var first = cache.Load(path);
        var unchanged = cache.Load(path);
        // A later write time makes Load build a new context. Working on a copy leaves the shared
        // sample untouched.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(1));
        var rebuilt = cache.Load(path);

        Assert.Same(first, unchanged);
        Assert.NotSame(first, rebuilt);
    }

    [Fact]
    public void ParseLineKeepsCancelWithoutIdAndDropsNonStringOverlays()
    {
        var cancel = PreviewServeProtocol.ParseLine("""{"cancel":true}""");
        var request = PreviewServeProtocol.ParseLine(
            """{"id":"1","assembly":"a","xaml":"x","out":"o","overlays":{"a.xaml":"<R/>","b.xaml":3}}""").Request!;

        // A cancel without an id gets the empty id and is not treated as malformed; the overlay
        // whose value is a number is dropped.
        Assert.Equal(("", true, false), (cancel.Id, cancel.IsCancel, cancel.IsMalformed));
        Assert.Equal(["a.xaml"], request.Overlays!.Keys);
    }
}
