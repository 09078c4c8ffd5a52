// Stand-in for the Allatra report framework (Allatra.Elements.Base): only what the host and the sample call.
using Allatra.Core.Abstractions;

namespace Allatra.Elements.Base;

/// <summary>
/// Base of every report element; bindings read from the report's data context.
/// </summary>
public abstract class ReportObject : IReportObject
{
    /// <summary>
    /// The object that <c>{Binding Name}</c> reads from.
    /// </summary>
    public object? DataContext { get; set; }
}
