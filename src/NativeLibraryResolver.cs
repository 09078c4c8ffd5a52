using System.Reflection;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace Allatra.PreviewHost;

/// <summary>
/// Lets SkiaSharp find libSkiaSharp beside the host, whichever way the host was started or copied.
/// </summary>
public static class NativeLibraryResolver
{
    private const string SkiaLibraryName = "libSkiaSharp";
    private static int registered;

    /// <summary>
    /// Sets the resolver on SkiaSharp's assembly once per process; later calls do nothing, since
    /// the runtime refuses a second resolver for the same assembly.
    /// </summary>
    public static void Register()
    {
        if (Interlocked.Exchange(ref registered, 1) == 0)
        {
            NativeLibrary.SetDllImportResolver(typeof(SKCanvas).Assembly, Resolve);
        }
    }

    /// <summary>
    /// Tries the host's runtimes/&lt;rid&gt;/native folder, then the host's folder; IntPtr.Zero lets
    /// the default search go on.
    /// </summary>
    private static IntPtr Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        if (libraryName != SkiaLibraryName)
        {
            return IntPtr.Zero;
        }
        var fileName = libraryName + (OperatingSystem.IsWindows() ? ".dll" : OperatingSystem.IsMacOS() ? ".dylib" : ".so");
        var folders = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "runtimes", RuntimeInformation.RuntimeIdentifier, "native"),
            AppContext.BaseDirectory,
        };
        foreach (var folder in folders)
        {
            if (NativeLibrary.TryLoad(Path.Combine(folder, fileName), out var handle))
            {
                return handle;
            }
        }
        return IntPtr.Zero;
    }
}
