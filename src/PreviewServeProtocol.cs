using System.Text.Json;

namespace Allatra.PreviewHost;

/// <summary>
/// JSON wire shape for the <c>--serve</c> protocol. Each request is one line in:
/// <c>{"id", "assembly", "xaml", "out", "scale"?, "page"?, "xamlText"?, "overlays"?}</c>.
/// Each request gets one response line out, serialized through
/// <see cref="PreviewJson"/>. A cancel request is <c>{"id", "cancel": true}</c>
/// and carries no assembly/xaml/out. Responses are written by
/// <see cref="WriteEnvelope"/>. Lines that are not a JSON object, or that
/// carry no id, are reported through <see cref="ParsedLine.IsMalformed"/>.
/// </summary>
public static class PreviewServeProtocol
{
    /// <summary>
    /// The handshake line the host prints once it is ready for requests.
    /// </summary>
    public const string ReadyLine = "{\"ready\":true}";

    /// <summary>
    /// Classify one request line.
    /// </summary>
    public static ParsedLine ParseLine(string line)
    {
        // JsonDocument.Parse throws JsonException for text that is not valid JSON, including an
        // empty line; the catch below turns that into a malformed result with an empty id.
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return new ParsedLine(
                    Id: "", IsCancel: false, IsMalformed: true, Request: null);
            }

            // A missing id or a JSON null id both become the empty string; a non-string id throws
            // InvalidOperationException, which the JsonException catch does not handle.
            var id = root.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
            // Cancel is checked before the id test, so a cancel without an id comes back as a
            // cancel with an empty id rather than as malformed.
            if (root.TryGetProperty("cancel", out var cancelEl) && cancelEl.ValueKind == JsonValueKind.True)
            {
                return new ParsedLine(Id: id, IsCancel: true, IsMalformed: false, Request: null);
            }

            // An id with missing assembly, xaml or out is not malformed: it returns a null Request
            // so the caller can still answer under that id.
            if (string.IsNullOrEmpty(id) ||
                !root.TryGetProperty("assembly", out var assemblyEl) ||
                !root.TryGetProperty("xaml", out var xamlEl) ||
                !root.TryGetProperty("out", out var outEl))
            {
                return string.IsNullOrEmpty(id)
                    ? new ParsedLine(Id: "", IsCancel: false, IsMalformed: true, Request: null)
                    : new ParsedLine(Id: id, IsCancel: false, IsMalformed: false, Request: null);
            }

            // Defaults are scale 2 and page 1, matching the CLI; a non-numeric scale or page
            // throws InvalidOperationException, not JsonException.
            var scale = root.TryGetProperty("scale", out var scaleEl) ? scaleEl.GetSingle() : 2f;
            var page = root.TryGetProperty("page", out var pageEl) ? pageEl.GetInt32() : 1;
            string? xamlText = null;
            if (root.TryGetProperty("xamlText", out var xamlTextEl) && xamlTextEl.ValueKind == JsonValueKind.String)
            {
                xamlText = xamlTextEl.GetString();
            }
            IReadOnlyDictionary<string, string>? overlays = null;
            if (root.TryGetProperty("overlays", out var overlaysEl) && overlaysEl.ValueKind == JsonValueKind.Object)
            {
                // Overlay keys match case-insensitively; a later key differing only in case
                // overwrites an earlier one, and non-string values are dropped.
                var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var prop in overlaysEl.EnumerateObject())
                {
                    if (prop.Value.ValueKind == JsonValueKind.String)
                    {
                        dict[prop.Name] = prop.Value.GetString()!;
                    }
                }
                // An overlays object with no string values still yields an empty dictionary, not
                // null.
                overlays = dict;
            }
            return new ParsedLine(
                Id: id,
                IsCancel: false,
                IsMalformed: false,
                Request: new PreviewRenderRequest(
                    assemblyEl.GetString()!,
                    xamlEl.GetString()!,
                    outEl.GetString()!,
                    scale,
                    page,
                    xamlText,
                    overlays));
        }
        catch (JsonException)
        {
            return new ParsedLine(Id: "", IsCancel: false, IsMalformed: true, Request: null);
        }
    }

    /// <summary>
    /// One response line: <c>{"id":...,"cancelled":true}</c> or
    /// <c>{"id":...,"cancelled":false,"result":{...}}</c>, via <see cref="PreviewJson.Options"/>.
    /// </summary>
    public static string WriteEnvelope(string id, bool cancelled, PreviewRenderResult? result) =>
        cancelled
            ? JsonSerializer.Serialize(new { id, cancelled = true }, PreviewJson.Options)
            : JsonSerializer.Serialize(new { id, cancelled = false, result }, PreviewJson.Options);

    /// <summary>
    /// The classification of one protocol line: a cancel, a malformed line, or a
    /// render request (null when required fields are missing).
    /// </summary>
    public readonly record struct ParsedLine(
        string Id, bool IsCancel, bool IsMalformed, PreviewRenderRequest? Request);
}
