// Stand-in for the Allatra report framework (Allatra.Xaml): only what the host and the sample call.
using System.Globalization;
using System.Xml.Linq;
using Allatra.Core.Abstractions;
using Allatra.Elements;
using Allatra.Elements.Base;

namespace Allatra.Xaml;

/// <summary>
/// A parsed report XAML: the root is the report, each child a page, each of theirs an element of
/// Allatra.Elements named by its local name.
/// </summary>
public sealed class ReportXaml
{
    private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
    private static readonly XNamespace D = "http://schemas.microsoft.com/expression/blend/2008";
    private const string BindingPrefix = "{Binding ";

    private readonly XElement root;

    private ReportXaml(XElement root) => this.root = root;

    /// <summary>
    /// The code-behind type's full name (<c>x:Class</c>).
    /// </summary>
    public string? ClassName => (string?)root.Attribute(X + "Class");

    /// <summary>
    /// The full name of the design-time data type (<c>d:DesignInstance</c>).
    /// </summary>
    public string? DesignInstanceTypeName => (string?)root.Attribute(D + "DesignInstance");

    /// <summary>
    /// Parses XAML text; malformed XML throws.
    /// </summary>
    public static ReportXaml Parse(string xaml) => new(XDocument.Parse(xaml).Root!);

    /// <summary>
    /// The text of a XAML file: an overlay pushed for that path, else the file on disk.
    /// </summary>
    public static string ReadFile(string path) =>
        XamlFileOverlay.Current is { } files && files.TryGetValue(path, out var text)
            ? text
            : File.ReadAllText(path);

    /// <summary>
    /// Sets the report's properties from the root, adds one page per child element with its
    /// elements, and returns the elements that carry an <c>x:Name</c>.
    /// </summary>
    public IReadOnlyDictionary<string, IReportObject> Load(Report report)
    {
        var names = new Dictionary<string, IReportObject>(StringComparer.Ordinal);
        Apply(root, report, report, names);
        foreach (var pageElement in root.Elements())
        {
            var page = new Page();
            Apply(pageElement, page, report, names);
            foreach (var childElement in pageElement.Elements())
            {
                var type = typeof(Report).Assembly.GetType(
                    $"{typeof(Report).Namespace}.{childElement.Name.LocalName}", throwOnError: true)!;
                var child = (ReportObject)Activator.CreateInstance(type)!;
                Apply(childElement, child, report, names);
                page.Children.Add(child);
            }
            report.Pages.Add(page);
        }
        return names;
    }

    private static void Apply(
        XElement element, ReportObject target, Report report, Dictionary<string, IReportObject> names)
    {
        foreach (var attribute in element.Attributes())
        {
            if (attribute.Name == X + "Name")
            {
                names[attribute.Value] = target;
            }
            // Namespace declarations and x:/d: attributes are directives, not properties.
            if (attribute.IsNamespaceDeclaration || attribute.Name.Namespace != XNamespace.None)
            {
                continue;
            }
            var property = target.GetType().GetProperty(attribute.Name.LocalName)
                ?? throw new InvalidOperationException(
                    $"'{target.GetType().Name}' has no property '{attribute.Name.LocalName}'.");
            object? value = attribute.Value;
            if (attribute.Value.StartsWith(BindingPrefix, StringComparison.Ordinal))
            {
                var path = attribute.Value[BindingPrefix.Length..].TrimEnd('}').Trim();
                value = report.DataContext?.GetType().GetProperty(path)?.GetValue(report.DataContext);
            }
            property.SetValue(
                target,
                value is null ? null : Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
        }
    }
}

/// <summary>
/// Unsaved file contents that <see cref="ReportXaml.ReadFile"/> reads before the disk. Held per
/// async flow, so concurrent renders keep their own.
/// </summary>
public static class XamlFileOverlay
{
    private static readonly AsyncLocal<IReadOnlyDictionary<string, string>?> files = new();

    internal static IReadOnlyDictionary<string, string>? Current => files.Value;

    /// <summary>
    /// Makes <paramref name="overlays"/>, keyed by path, the current overlay; disposing the result
    /// restores the one that was there.
    /// </summary>
    public static IDisposable Push(IReadOnlyDictionary<string, string> overlays)
    {
        var previous = files.Value;
        files.Value = overlays;
        return new Restore(() => files.Value = previous);
    }

    private sealed class Restore(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }
}
