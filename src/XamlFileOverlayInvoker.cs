using System.Reflection;
using Allatra.Xaml;

namespace Allatra.PreviewHost;

internal static class XamlFileOverlayInvoker
{
    /// <summary>
    /// Returns null when there is nothing to push or the overlay type or method is absent, so
    /// callers must dispose conditionally.
    /// </summary>
    public static IDisposable? TryPush(IReadOnlyDictionary<string, string>? overlays)
    {
        if (overlays is null || overlays.Count == 0)
        {
            return null;
        }
        // Looked up by name at run time, so the host still loads against a build of Allatra.Xaml
        // that lacks this type.
        var type = typeof(ReportXaml).Assembly.GetType("Allatra.Xaml.XamlFileOverlay");
        var push = type?.GetMethod("Push", BindingFlags.Public | BindingFlags.Static);
        return push?.Invoke(null, new object[] { overlays }) as IDisposable;
    }
}
