/*
 * Three feed alert kinds; Stale is zero, so an unassigned FeedAlert reads Stale.
 */
namespace Garvora.Courier.Core;

public enum FeedAlert
{
    Stale,
    Partial,
    Incomplete,
}
