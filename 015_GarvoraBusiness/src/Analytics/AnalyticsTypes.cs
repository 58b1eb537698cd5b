/*
 * Declares a delegate that reads an object's bytes by bucket and key, asynchronously and
 * cancellably.
 */
namespace Garvora.Business.Analytics;

using System.Threading;
using System.Threading.Tasks;

public delegate Task<byte[]> DbObjectReader(string bucket, string key, CancellationToken ct);
