using System.Reflection;
using System.Runtime.Loader;

namespace Allatra.PreviewHost;

/// <summary>
/// Report assemblies loaded for preview, one collectible load context each, so a rebuilt assembly
/// replaces the old one while the serve loop runs.
/// </summary>
public sealed class PreviewAssemblyCache
{
    private readonly Dictionary<string, (DateTime WriteTime, AssemblyLoadContext Context, Assembly Assembly)> entries =
        new(StringComparer.Ordinal);
    private readonly object gate = new();

    /// <summary>
    /// The assembly at <paramref name="assemblyPath"/>, loaded again when the file's last write time
    /// has changed since it was loaded. A missing file throws.
    /// </summary>
    public Assembly Load(string assemblyPath)
    {
        var fullPath = Path.GetFullPath(assemblyPath);
        var writeTime = File.GetLastWriteTimeUtc(fullPath);
        lock (gate)
        {
            if (entries.TryGetValue(fullPath, out var entry) && entry.WriteTime == writeTime)
            {
                return entry.Assembly;
            }
            // The base context's Load returns null, so Allatra and SkiaSharp come from the host and
            // the report's types match the host's; anything else is looked for beside the report.
            var folder = Path.GetDirectoryName(fullPath)!;
            var context = new AssemblyLoadContext(fullPath, isCollectible: true);
            context.Resolving += (resolving, name) =>
            {
                var dependencyPath = Path.Combine(folder, name.Name + ".dll");
                return File.Exists(dependencyPath) ? LoadBytes(resolving, dependencyPath) : null;
            };
            // Read as bytes, so the file stays free for the IDE's next build to overwrite.
            var assembly = LoadBytes(context, fullPath);
            entry.Context?.Unload();
            entries[fullPath] = (writeTime, context, assembly);
            return assembly;
        }
    }

    private static Assembly LoadBytes(AssemblyLoadContext context, string path) =>
        context.LoadFromStream(new MemoryStream(File.ReadAllBytes(path)));
}
