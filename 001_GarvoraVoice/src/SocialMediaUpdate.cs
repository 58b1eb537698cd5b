using Garvora.Core.Callbacks;

namespace Garvora.Voice;

/// <summary>
/// Represents a normalized social media update returned from voice-driven location editing.
/// </summary>
public sealed record SocialMediaUpdate
{
	/// <summary>
	/// Gets the target platform identifier.
	/// </summary>
	[CallbackValue(1, "platform")]
	public required string Platform { get; init; }

	/// <summary>
	/// Gets the desired URL or handle value.
	/// </summary>
	[CallbackValue(2, "value")]
	public required string Value { get; init; }
}
