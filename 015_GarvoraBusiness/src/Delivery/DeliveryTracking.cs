/*
 * Closed result types for delivery lookups: a track point is loaded, absent or failed with a code,
 * and a Pod link is a URL, missing, forbidden or failed.
 */
namespace Garvora.Business.Delivery;

public abstract record DeliveryTrackLoad
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so callers can switch over a
    /// fixed set of cases.
    /// </summary>
    private DeliveryTrackLoad() { }

    public sealed record Ok(DeliveryTrackPoint Point) : DeliveryTrackLoad;
    public sealed record None() : DeliveryTrackLoad;
    public sealed record Failed(string Code) : DeliveryTrackLoad;
}

public abstract record DeliveryPodLink
{
    private DeliveryPodLink() { }

    public sealed record Url(string Value) : DeliveryPodLink;
    public sealed record Missing() : DeliveryPodLink;
    public sealed record Forbidden() : DeliveryPodLink;
    public sealed record Failed(string Code) : DeliveryPodLink;
}
