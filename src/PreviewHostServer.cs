using System.Collections.Concurrent;

namespace Allatra.PreviewHost;

/// <summary>
/// The <c>--serve</c> loop: reads request lines, renders each on the thread pool while it goes on
/// reading, and writes one answer line per request through <see cref="PreviewServeProtocol"/>.
/// </summary>
public sealed class PreviewHostServer(
    Func<PreviewRenderRequest, CancellationToken, Task<PreviewRenderResult>> render)
{
    private readonly ConcurrentDictionary<string, CancellationTokenSource> running = new(StringComparer.Ordinal);
    private readonly object writeGate = new();

    /// <summary>
    /// Writes the ready line, answers every line of <paramref name="input"/> until it ends, then
    /// waits for the renders still running.
    /// </summary>
    public async Task RunAsync(TextReader input, TextWriter output, CancellationToken cancellationToken)
    {
        WriteLine(output, PreviewServeProtocol.ReadyLine);
        var renders = new List<Task>();
        while (await input.ReadLineAsync(cancellationToken) is { } line)
        {
            renders.RemoveAll(task => task.IsCompleted);
            PreviewServeProtocol.ParsedLine parsed;
            try
            {
                parsed = PreviewServeProtocol.ParseLine(line);
            }
            catch (Exception exception)
            {
                WriteLine(output, PreviewServeProtocol.WriteEnvelope("", false, PreviewRenderResult.Failed(exception)));
                continue;
            }
            if (parsed.IsMalformed)
            {
                WriteLine(output, PreviewServeProtocol.WriteEnvelope(
                    "", false, PreviewRenderResult.Failed("The line is not a JSON object with an id.")));
            }
            else if (parsed.IsCancel)
            {
                // The cancelled render answers for itself; an id that is not running is ignored.
                if (running.TryGetValue(parsed.Id, out var cancellation))
                {
                    cancellation.Cancel();
                }
            }
            else if (parsed.Request is null)
            {
                WriteLine(output, PreviewServeProtocol.WriteEnvelope(
                    parsed.Id, false, PreviewRenderResult.Failed("The request needs assembly, xaml and out.")));
            }
            else
            {
                renders.Add(Start(parsed.Id, parsed.Request, output));
            }
        }
        await Task.WhenAll(renders);
    }

    private Task Start(string id, PreviewRenderRequest request, TextWriter output)
    {
        // Not disposed: a cancel line may still reach it after the render has ended.
        var cancellation = new CancellationTokenSource();
        running[id] = cancellation;
        return Task.Run(async () =>
        {
            string answer;
            try
            {
                answer = PreviewServeProtocol.WriteEnvelope(id, false, await render(request, cancellation.Token));
            }
            catch (OperationCanceledException)
            {
                answer = PreviewServeProtocol.WriteEnvelope(id, true, null);
            }
            catch (Exception exception)
            {
                answer = PreviewServeProtocol.WriteEnvelope(id, false, PreviewRenderResult.Failed(exception));
            }
            // Only this render's own entry: a later request may reuse the id.
            running.TryRemove(KeyValuePair.Create(id, cancellation));
            WriteLine(output, answer);
        });
    }

    private void WriteLine(TextWriter output, string line)
    {
        lock (writeGate)
        {
            output.WriteLine(line);
            output.Flush();
        }
    }
}
