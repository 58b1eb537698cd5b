/*
 * Immutable status code with optional body bytes and ETag, both defaulting to null.
 */
namespace Garvora.Pos.Data;

public sealed record MenuPhotoResponse(int Status, byte[]? Body = null, string? ETag = null);
