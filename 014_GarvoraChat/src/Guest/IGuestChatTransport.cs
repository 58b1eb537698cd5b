using System.Net.Http;

namespace Garvora.Chat.Guest
{
	// Network seam that keeps one-shot chat calls injectable in tests.
	public interface IGuestChatTransport
	{
		/// <summary>
		/// The body arrives already serialized as a JSON string.
		/// </summary>
		Task<GuestChatHttpResponse> SendAsync( HttpMethod method, string path, string json, CancellationToken ct = default );
	}
}
