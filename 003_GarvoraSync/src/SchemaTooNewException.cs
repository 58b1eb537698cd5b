namespace Garvora.Sync;

public sealed class SchemaTooNewException : Exception {
	/// <summary>
	/// Found is the schema version read, Supported the highest this code accepts.
	/// </summary>
	public long Found     {get;}
	public long Supported {get;}
}
