/*
 * Declares nine design-save outcomes; Saved is member zero and the default.
 */
namespace Garvora.Pos.Design.Write;

public enum PosDesignSaveKind { Saved, Conflict, Discarded, Rejected, Offline, NoFile, Denied, Failed, Frozen }
