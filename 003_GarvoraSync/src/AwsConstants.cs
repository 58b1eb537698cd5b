using Garvora.Core.Config;

namespace Garvora.Core.Config;

/// <summary>The default AWS site's buckets, for callers that are handed no brand.</summary>
public static class AwsConstants
{
    public static string OrdersBucket => Brands.Default.OrdersBucket;

    public static string OrdersPublicBase => Brands.Default.OrdersPublicBase;
}
