using System.Reflection;
using Allatra.Core.Abstractions;
using Allatra.Elements;
using Allatra.Elements.Base;
using Allatra.Skia;

namespace Allatra.PreviewHost;

/// <summary>
/// Activates a <see cref="Report"/> for preview: invokes the one
/// <c>IReportBootstrap</c> implementation found in the assembly, instantiates
/// the concrete report type with the constructor matching the supplied design
/// instance, and binds a dictionary of live named elements into the report.
/// </summary>
public static class ReportActivator
{
    private const string InitializeMethodName = "Initialize";
    private const string BindNamesMethodName = "__BindNames";

    /// <summary>
    /// Invokes the static initializer of the assembly's single
    /// <c>IReportBootstrap</c> implementation, if one exists. More than one
    /// implementation is an error listing all of them.
    /// </summary>
    /// <param name="assembly">The consumer design-time assembly.</param>
    /// <param name="renderer">The shared Skia renderer the bootstrap targets.</param>
    public static void InvokeBootstrap(Assembly assembly, SkiaReportRenderer renderer) =>
        InvokeBootstrap(GetLoadableTypes(assembly), renderer);

    /// <summary>
    /// Core of <see cref="InvokeBootstrap(Assembly, SkiaReportRenderer)"/>
    /// with the candidate type set supplied by the caller.
    /// </summary>
    public static void InvokeBootstrap(
        IEnumerable<Type> candidateTypes,
        SkiaReportRenderer renderer)
    {
        var implementations = FilterByInterface(
            candidateTypes, typeof(IReportBootstrap), type => type.GetInterfaces());
        // Ambiguity is checked before the empty case so every duplicate is named in the message.
        if (implementations.Length > 1)
        {
            throw new InvalidOperationException(
                $"The project declares more than one IReportBootstrap implementation: {string.Join(", ", implementations.Select(type => type.FullName))}.");
        }
        if (implementations.Length == 0)
        {
            // No bootstrap is allowed; the renderer is used without one.
            return;
        }
        InvokeInitializer(implementations[0], renderer);
    }

    /// <summary>
    /// Invokes one report type's static <c>Initialize(SkiaReportRenderer)</c>,
    /// if it has one.
    /// </summary>
    public static void InvokeReportInitializer(Type reportType, SkiaReportRenderer renderer) =>
        InvokeInitializer(reportType, renderer);

    /// <summary>
    /// Instantiates one root report type, preferring a constructor whose single
    /// parameter accepts <paramref name="designInstance"/>; otherwise the
    /// parameterless constructor plus an explicit
    /// <see cref="ReportObject.DataContext"/> assignment.
    /// </summary>
    /// <exception cref="InvalidOperationException">The type cannot be
    /// instantiated by either route.</exception>
    public static Report Create(Type reportType, object? designInstance)
    {
        if (designInstance is not null)
        {
            // The first public single-parameter constructor accepting the instance wins; the order
            // GetConstructors returns them in is not fixed, so several compatible overloads make
            // the pick unspecified.
            var matching = reportType.GetConstructors()
                .FirstOrDefault(candidate =>
                {
                    var parameters = candidate.GetParameters();
                    return parameters.Length == 1
                        && parameters[0].ParameterType.IsInstanceOfType(designInstance);
                });
            if (matching is not null)
            {
                // Exceptions thrown by the constructor arrive wrapped in
                // TargetInvocationException.
                return (Report)matching.Invoke(new object[] { designInstance });
            }
        }
        // CreateInstance itself throws MissingMethodException when there is no parameterless
        // constructor; the message here only covers a type that is not a Report.
        var report = Activator.CreateInstance(reportType) as Report
            ?? throw new InvalidOperationException(
                $"'{reportType.Name}' must derive from Report and expose a parameterless constructor.");
        if (designInstance is not null)
        {
            report.DataContext = designInstance;
        }
        return report;
    }

    /// <summary>
    /// Binds a dictionary of live, already-instantiated named elements into
    /// the report through its <c>__BindNames</c> method, if it has one.
    /// </summary>
    public static void BindNames(Report report, IReadOnlyDictionary<string, IReportObject> names)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(names);
        // NonPublic is included so a private or generated binder is found; a report without one is
        // left unbound.
        var binder = report.GetType().GetMethod(
            BindNamesMethodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        binder?.Invoke(report, new object[] { names });
    }

    /// <summary>
    /// Only a public static Initialize taking exactly SkiaReportRenderer is invoked; any other
    /// shape is silently skipped.
    /// </summary>
    private static void InvokeInitializer(Type type, SkiaReportRenderer renderer) =>
        type.GetMethod(
                InitializeMethodName,
                BindingFlags.Public | BindingFlags.Static,
                new[] { typeof(SkiaReportRenderer) })
            ?.Invoke(null, new object[] { renderer });

    private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException reflectionTypeLoadException)
        {
            // On a partial load, the types that did load are still used and the null slots for
            // failed ones are dropped.
            return reflectionTypeLoadException.Types.Where(type => type is not null)!;
        }
    }

    /// <summary>
    /// A type whose interfaces cannot be resolved counts as not implementing, so one broken
    /// dependency does not abort the scan; other exceptions still propagate.
    /// </summary>
    private static bool ImplementsSafely(
        Type type, Type interfaceType, Func<Type, IEnumerable<Type>> getInterfaces)
    {
        try
        {
            return getInterfaces(type).Contains(interfaceType);
        }
        catch (Exception exception) when (
            exception is IOException or TypeLoadException or BadImageFormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// The disambiguation rule itself: every non-null, concrete (non-interface,
    /// non-abstract) type whose reflected interfaces include
    /// <paramref name="interfaceType"/>.
    /// </summary>
    internal static Type[] FilterByInterface(
        IEnumerable<Type> candidateTypes, Type interfaceType, Func<Type, IEnumerable<Type>> getInterfaces) =>
        candidateTypes
            .Where(type => type is not null && !type.IsAbstract && !type.IsInterface)
            .Where(type => ImplementsSafely(type, interfaceType, getInterfaces))
            .ToArray();
}
