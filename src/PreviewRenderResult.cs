/*
 * Describes a preview render outcome: grid tiles with bounds, image path and pixel size, page
 * metrics, and any errors, plus the camelCase JSON options used to serialize it.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Allatra.PreviewHost;

public sealed record PreviewError(string Message, string? StackTrace);

public sealed record PreviewTile(
    int Column,
    int Row,
    float Left,
    float Top,
    float Right,
    float Bottom,
    string Path,
    int PixelWidth,
    int PixelHeight
);

public sealed record PreviewRenderResult(
    IReadOnlyList<PreviewTile> Tiles,
    float PageWidthPt,
    float PageHeightPt,
    float Scale,
    int PageIndex,
    int PageCount,
    IReadOnlyList<PreviewError> Errors
)
{
    /// <summary>
    /// Both Failed overloads return no tiles, all-zero metrics and exactly one error; this one
    /// keeps the exception's stack trace.
    /// </summary>
    public static PreviewRenderResult Failed(Exception exception) =>
        new PreviewRenderResult(
            Array.Empty<PreviewTile>(),
            0f,
            0f,
            0f,
            0,
            0,
            [new PreviewError(exception.Message, exception.StackTrace)]);

    /// <summary>
    /// With only a message, the error's stack trace is null.
    /// </summary>
    public static PreviewRenderResult Failed(string message) =>
        new PreviewRenderResult(
            Array.Empty<PreviewTile>(),
            0f,
            0f,
            0f,
            0,
            0,
            [new PreviewError(message, null)]);
}

public static class PreviewJson
{
    /// <summary>
    /// CamelCase naming turns, for example, PageWidthPt into pageWidthPt in the emitted JSON.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
}
