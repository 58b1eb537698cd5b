using System.IO.Pipes;

using Garvora.Core.Support;

namespace Garvora.Platform.Notifications;

/// <summary>Активация передним экземпляром.</summary>
/// <remarks>Первый держит именованный мьютекс и слушает канал; занял — вторые только передают строки и закрываются.</remarks>
public sealed class ActivationRelay : IDisposable
{
	private readonly Mutex _mutex;
	private readonly string _pipe;
	private readonly ICoreLog _log;
	private readonly CancellationTokenSource _stop = new();

	/// <summary>Главный в сеансе пользователя; вторые уходят сразу.</summary>
	public bool IsPrimary { get; }

	/// <summary>Имя оболочки: Local = на сеанс, глобальное Global требует привилегии.</summary>
	public ActivationRelay(string appKey, ICoreLog? log = null)
	{
		var basis = $"Garvora.{appKey}.{Environment.UserName}";
		_pipe = basis + ".activate";
		_log = log ?? NullCoreLog.Instance;
		// Owning the mutex from the start makes it thread-affine. ReleaseMutex in Dispose must run
		// on this same thread.
		_mutex = new Mutex(true, "Local\\" + basis, out var first);
		IsPrimary = first;
	}

	/// <summary>Передать аргументы хозяину.</summary>
	public bool Forward(IEnumerable<string> args, int timeoutMs = 3000)
	{
		try
		{
			using var pipe = new NamedPipeClientStream(".", _pipe, PipeDirection.Out);
			// This fails with TimeoutException, and so returns false, when no primary is listening
			// within timeoutMs.
			pipe.Connect(timeoutMs);
			// Arguments are joined by '\n'. An argument containing a newline arrives split, and
			// empty arguments are dropped by the listener.
			var data = System.Text.Encoding.UTF8.GetBytes(string.Join('\n', args));
			pipe.Write(data);
			return true;
		}
		catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
		{
			// Хозяин не ответил: активация не передана.
			_log.Warn("notify", "первый экземпляр не ответил", ex);
			return false;
		}
	}

	/// <summary>Слушать активацию; только из первого. Фоном.</summary>
	public void Listen(Action<string[]> onArgs)
	{
		if (!IsPrimary) throw new InvalidOperationException("слушает только первый экземпляр");
		_ = Task.Run(async () =>
		{
			while (!_stop.IsCancellationRequested)
			{
				try
				{
					// A single server instance is used, and a fresh one is made for each
					// connection.
					await using var s = new NamedPipeServerStream(_pipe, PipeDirection.In, 1,
						PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
					await s.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
					using var ms = new MemoryStream();
					// This reads until the client closes, so one message is everything the client
					// wrote.
					await s.CopyToAsync(ms, _stop.Token).ConfigureAwait(false);
					onArgs(System.Text.Encoding.UTF8.GetString(ms.ToArray())
						.Split('\n', StringSplitOptions.RemoveEmptyEntries));
				}
				catch (OperationCanceledException) { break; }
				catch (Exception ex)
				{
					_log.Warn("notify", "приём активации", ex);
					// The pause keeps a persistent pipe error from spinning the loop.
					await Task.Delay(500).ConfigureAwait(false);
				}
			}
		});
	}

	/// <summary>Освобождает мьютекс только если владели.</summary>
	public void Dispose()
	{
		_stop.Cancel();
		if (IsPrimary) _mutex.ReleaseMutex();
		_mutex.Dispose();
	}
}
