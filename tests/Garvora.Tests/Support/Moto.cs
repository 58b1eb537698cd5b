using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Garvora.Tests.Support;

/// <summary>
/// The machine's moto server (python moto: S3, cognito-idp, cognito-identity) on a free loopback
/// port, started by the test and stopped on dispose. <see cref="Url"/> is the endpoint the code's
/// own endpoint settings are pointed at.
/// </summary>
public sealed class Moto : IAsyncDisposable
{
    private readonly Process _process;

    private Moto(Process process, Uri url) => (_process, Url) = (process, url);

    public Uri Url { get; }

    public static async Task<Moto> StartAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var process = Process.Start(new ProcessStartInfo("moto_server", $"-H 127.0.0.1 -p {port}")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        }) ?? throw new InvalidOperationException("moto_server did not start");
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        var moto = new Moto(process, new Uri($"http://127.0.0.1:{port}/"));
        using var http = new HttpClient();
        // Up to a minute: on a two-core machine, moto's start competes with the whole suite's.
        for (var i = 0; i < 600; i++)
        {
            try
            {
                await http.GetAsync(moto.Url + "moto-api/");
                return moto;
            }
            catch (HttpRequestException) { await Task.Delay(100); }
        }
        await moto.DisposeAsync();
        throw new TimeoutException("moto_server did not answer");
    }

    public async ValueTask DisposeAsync()
    {
        if (!_process.HasExited)
        {
            _process.Kill(entireProcessTree: true);
            await _process.WaitForExitAsync();
        }
        _process.Dispose();
    }
}
