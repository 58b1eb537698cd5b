using System.IO.Pipes;
using System.Text;
using Garvora.Core.Support;

namespace Garvora.Platform.Notifications;

/// <summary>
/// Один экземпляр на пользователя и активацию второго экземпляра (SPEC-ADDENDUM
/// §3.5). Mutex в Local\-пространстве сессии определяет первый экземпляр.
/// Второй экземпляр передаёт args первому через named pipe и выходит.
/// </summary>
public sealed class ActivationRelay : IDisposable
{
    private readonly Mutex _mutex;
    private readonly string _pipe;
    private readonly ICoreLog _log;
    private readonly CancellationTokenSource _stop = new();

    /// <summary>true — этот процесс владеет mutex-ом (первый экземпляр).</summary>
    public bool IsPrimary { get; }

    /// <param name="appKey">Каждое приложение говорит с ОТДЕЛЬНЫМ
    /// экземпляром — иначе разные приложения склеились бы в один «первый».</param>
    public ActivationRelay(string appKey, ICoreLog? log = null)
    {
        var id = $"Garvora.{appKey}.{Environment.UserName}";
        _pipe = $"{id}.activate";
        _log = log ?? NullCoreLog.Instance;
        _mutex = new Mutex(initiallyOwned: true, @"Local\" + id, out bool created);
        IsPrimary = created;
    }

    /// <summary>Второй экземпляр передаёт свои args первому; false — первый не ответил.</summary>
    public bool Forward(IEnumerable<string> args, int timeoutMs = 3000)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", _pipe, PipeDirection.Out);
            pipe.Connect(timeoutMs);
            var payload = Encoding.UTF8.GetBytes(string.Join('\n', args));
            pipe.Write(payload);
            return true;
        }
        catch (Exception e) when (e is IOException or TimeoutException or UnauthorizedAccessException)
        {
            _log.Warn("notify", "первый экземпляр не ответил", e);
            return false;
        }
    }

    /// <summary>Первый экземпляр: слушает args вторых экземпляров в цикле до Dispose.</summary>
    public void Listen(Action<string[]> onArgs)
    {
        if (!IsPrimary) throw new InvalidOperationException("слушает только первый экземпляр");
        _ = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    await using var server = new NamedPipeServerStream(
                        _pipe, PipeDirection.In, maxNumberOfServerInstances: 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
                    using var ms = new MemoryStream();
                    await server.CopyToAsync(ms, _stop.Token).ConfigureAwait(false);
                    onArgs(Encoding.UTF8.GetString(ms.ToArray()).Split('\n', StringSplitOptions.RemoveEmptyEntries));
                }
                catch (OperationCanceledException) { break; }
                catch (Exception e)
                {
                    _log.Warn("notify", "приём активации", e);
                    await Task.Delay(500).ConfigureAwait(false);
                }
            }
        });
    }

    public void Dispose()
    {
        _stop.Cancel();
        if (IsPrimary) _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
