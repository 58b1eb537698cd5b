/*
 * A single-method seam that sends an aggregator request and returns the API response.
 */
namespace Garvora.Business.Orders;

public interface IAggregatorApi
{
    System.Threading.Tasks.Task<Garvora.Business.Data.ApiResponse> SendAsync(AggregatorRequest r, System.Threading.CancellationToken ct = default);
}
