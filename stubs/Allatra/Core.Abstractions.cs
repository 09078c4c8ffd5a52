// Stand-in for the Allatra report framework (Allatra.Core.Abstractions): only what the host and the sample call.
namespace Allatra.Core.Abstractions;

/// <summary>
/// Marker for anything a report's XAML creates, such as a page or a text block.
/// </summary>
public interface IReportObject
{
}

/// <summary>
/// Marker for a report project's one bootstrap class, which exposes
/// <c>public static void Initialize(SkiaReportRenderer)</c>.
/// </summary>
public interface IReportBootstrap
{
}
