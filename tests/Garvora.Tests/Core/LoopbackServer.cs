using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;

namespace Garvora.Tests.Core;

/// <summary>A plain HTTP listener on 127.0.0.1 for the tests: each request is recorded and
/// answered by the test's own handler (status, body).</summary>
internal sealed class LoopbackServer : IDisposable
{
    public sealed record Request(string Method, string Path, string Body, string? Authorization);

    private readonly HttpListener _listener = new();
    private readonly Func<Request, (int Status, string Body)> _answer;
    public Channel<Request> Received { get; } = Channel.CreateUnbounded<Request>();
    public string BaseUrl { get; }

    public LoopbackServer(Func<Request, (int Status, string Body)> answer)
    {
        _answer = answer;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            var request = new Request(ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath,
                await reader.ReadToEndAsync(), ctx.Request.Headers["Authorization"]);
            Received.Writer.TryWrite(request);
            var (status, body) = _answer(request);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            var bytes = Encoding.UTF8.GetBytes(body);
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    /// <summary>The next request that matches, waiting at most 10 s.</summary>
    public async Task<Request> NextAsync(Func<Request, bool> match)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            var r = await Received.Reader.ReadAsync(cts.Token);
            if (match(r)) return r;
        }
    }

    public void Dispose() => _listener.Close();
}
