/*
 * Holds fixed delivery settings. OrdersBucket and OrdersPublicBase are computed properties that
 * read the core config values on every access, unlike the constants beside them.
 */
namespace Garvora.Delivery;

public static class DeliveryConstants
{
    public const string Region = "us-east-1";
    public static string OrdersBucket => Garvora.Core.Config.AwsConstants.OrdersBucket;
    public static string OrdersPublicBase => Garvora.Core.Config.AwsConstants.OrdersPublicBase;
    public const string DefaultOrdersBucket = "o.garvora.com";
    public const string DefaultOrdersPublicBase = "https://s3.amazonaws.com/o.garvora.com";
    public const string OsrmBase = "https://router.project-osrm.org";
}
