namespace Allatra.PreviewHost;

/// <summary>
/// One page to render: from the CLI or one serve line. XamlText and Overlays carry an IDE's unsaved
/// edits.
/// </summary>
public sealed record PreviewRenderRequest(
    string AssemblyPath,
    string XamlPath,
    string PngOutputPath,
    float Scale,
    int Page,
    string? XamlText = null,
    IReadOnlyDictionary<string, string>? Overlays = null
);
