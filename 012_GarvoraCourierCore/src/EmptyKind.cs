/*
 * Three empty-feed reasons; NoOrders is zero and the default value.
 */
namespace Garvora.Courier.Core;

public enum EmptyKind
{
    NoOrders,
    FeedStale,
    FeedUnavailable,
}
