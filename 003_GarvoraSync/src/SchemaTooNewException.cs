/*
 * Exception reporting a found schema version against the supported one, keeping both as
 * properties.
 */
namespace Garvora.Sync;

public sealed class SchemaTooNewException(long found, long supported)
	: Exception($"schema version {found} is newer than {supported}") {
	public long Found     {get;} = found;
	public long Supported {get;} = supported;
}
