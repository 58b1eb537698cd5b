/*
 * Holds one brand's endpoints, storage buckets and circuit as an immutable record, and derives
 * extra URLs by appending fixed paths to ApiBase.
 */
namespace Garvora.Core.Config;

public sealed record BrandInfo(
    string Domain,
    string ApiBase,
    string WsUrl,
    BrandCircuit Circuit,
    string CounterpartDomain,
    string DataBucket,
    string OrdersBucket,
    string CdnBase,
    string ImagesBase,
    string OrdersPublicBase,
    string AdminWebBase,
    string CodesHost)
{
    /// <summary>
    /// Plain concatenation, so a trailing slash on ApiBase would yield a doubled slash.
    /// </summary>
    public string LoginCodeUrl => ApiBase + "/auth/login-code";

    public string TelemetryUrl => ApiBase + "/telemetry/errors";

    /// <summary>
    /// Prints as Domain alone.
    /// </summary>
    public override string ToString() => Domain;
}
