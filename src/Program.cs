using System.Text.Json;

namespace Allatra.PreviewHost;

/// <summary>
/// Renders one page, or — with <c>--serve</c> — answers line-delimited JSON
/// requests inside a single process.
/// </summary>
public static class Program
{
    /// <summary>
    /// Renders one page from the CLI arguments, or runs the request loop
    /// under <c>--serve</c>. The native library resolver is registered first.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        NativeLibraryResolver.Register();
        // --serve may appear anywhere; all other arguments are then ignored.
        if (args.Contains("--serve"))
        {
            // Explicit UTF-8 on the protocol streams so non-ASCII lines are
            // not corrupted by a non-UTF-8 console code page.
            Console.InputEncoding = System.Text.Encoding.UTF8;
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            // One cache shared by every request for the lifetime of the serve loop.
            var cache = new PreviewAssemblyCache();
            var server = new PreviewHostServer((request, ct) => PreviewRenderer.RenderAsync(request, cache, ct));
            // The loop is not cancelled from here; it ends when RunAsync returns.
            await server.RunAsync(Console.In, Console.Out, CancellationToken.None);
            return 0;
        }
        PreviewRenderResult result;
        // Any failure, including argument errors, is reported as a JSON result and the exit code
        // stays 0, so callers read the outcome from stdout rather than the exit status.
        try
        {
            var request = CommandLine.Parse(args);
            // Full paths first, so the paths as typed still mean what they did before the move below.
            request = request with
            {
                AssemblyPath = Path.GetFullPath(request.AssemblyPath),
                XamlPath = Path.GetFullPath(request.XamlPath),
                PngOutputPath = Path.GetFullPath(request.PngOutputPath),
            };
            // The requested assembly's directory becomes the process's
            // current directory, so relative files resolve next to it.
            var assemblyDirectory = Path.GetDirectoryName(Path.GetFullPath(request.AssemblyPath));
            // Only the one-shot path changes the working directory; the serve path leaves it for
            // the whole process.
            Directory.SetCurrentDirectory(assemblyDirectory!);
            result = await PreviewRenderer.RenderAsync(request, CancellationToken.None);
        }
        catch (Exception ex)
        {
            result = PreviewRenderResult.Failed(ex);
        }
        Console.Out.WriteLine(JsonSerializer.Serialize(result, PreviewJson.Options));
        return 0;
    }
}
