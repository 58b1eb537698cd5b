using Garvora.Core.Net;

namespace Garvora.Chat
{
	/// Consumers hold it behind this seam so a test can substitute a fake.
	public interface IGuestChatSocket : IAsyncDisposable
	{
		WsState State { get; }
		event Action<WsState>? StateChanged;
		event Action<GuestChatSignal>? Signal;
		/// <summary>
		/// Start is synchronous, while StopAsync returns a Task to await.
		/// </summary>
		void Start();
		Task StopAsync();
	}
}
