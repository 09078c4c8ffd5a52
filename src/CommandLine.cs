using System.Globalization;

namespace Allatra.PreviewHost;

/// <summary>
/// Translates the one-shot CLI shape (<c>--assembly</c>, <c>--xaml</c>,
/// <c>--out</c>, optional <c>--scale</c>/<c>--page</c>) into the same
/// <see cref="PreviewRenderRequest"/> the serve-loop protocol produces.
/// </summary>
public static class CommandLine
{
    /// <summary>
    /// Parse a one-shot CLI invocation. Throws
    /// <see cref="ArgumentException"/> for a missing required argument; an
    /// unparseable <c>--scale</c>/<c>--page</c> throws from the number parser.
    /// A trailing argument without a value is ignored.
    /// </summary>
    public static PreviewRenderRequest Parse(string[] args)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Arguments are read as name/value pairs by position, so a lone flag such as --serve
        // shifts every later pair; a repeated name keeps its last value.
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            values[args[i]] = args[i + 1];
        }
        return new PreviewRenderRequest(
            AssemblyPath: Required(values, "--assembly"),
            XamlPath: Required(values, "--xaml"),
            PngOutputPath: Required(values, "--out"),
            Scale: values.TryGetValue("--scale", out var scaleText)
                ? float.Parse(scaleText, CultureInfo.InvariantCulture)
                : 2f,
            Page: values.TryGetValue("--page", out var pageText)
                ? int.Parse(pageText, CultureInfo.InvariantCulture)
                : 1);
    }

    private static string Required(Dictionary<string, string> values, string name)
    {
        if (!values.TryGetValue(name, out var value))
        {
            throw new ArgumentException($"Missing required argument {name}.");
        }
        return value;
    }
}
