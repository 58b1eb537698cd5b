/*
 * Immutable window width and height, with optional screen and fullscreen flag.
 */
namespace Garvora.Pos.Data{
	public sealed record PosWindowInfo(
		int  W,
		int  H,
		int? Screen=null,
		bool? Fullscreen = null);
}
