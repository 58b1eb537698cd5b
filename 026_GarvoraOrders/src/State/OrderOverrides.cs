/*
 * Override records for single items, all sharing an ExpiresAt value; the status variant adds
 * workflow status, lock and completion flags.
 */
namespace Garvora.Orders.State;

public abstract record ItemOverride(long ExpiresAt);
public sealed record ItemStatusOverride(string WorkflowStatus, bool Locked, bool Completed, long ExpiresAt) : ItemOverride(ExpiresAt);
