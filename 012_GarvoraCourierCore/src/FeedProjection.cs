using System.Collections.Generic;
using Garvora.Delivery.Models;

namespace Garvora.Courier.Core;

/// <summary>The derived view over the feed: the concise list of <see cref="CourierOrder"/>(s)
/// and the grouped sections.</summary>
public sealed record FeedProjection(IReadOnlyList<CourierOrder> Orders, CourierSections Sections);
