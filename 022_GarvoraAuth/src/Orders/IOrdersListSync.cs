/*
 * Declares the two ports an orders-list sync needs: one supplying API base, origin, ID token,
 * owner and user ids and data bucket, and a text store whose peek also reports the entry's age in
 * milliseconds.
 */
using System.Text.Json;
using Garvora.Auth.Net;
using Garvora.Auth.Sessions;
using Garvora.Auth.Storage;
using Garvora.Core.Config;

namespace Garvora.Auth.Orders;

public interface IOrdersListAuth { Task<string> ApiBaseAsync(CancellationToken ct = default); Task<string> OriginAsync(CancellationToken ct = default); Task<string?> IdTokenAsync(CancellationToken ct = default); Task<string?> OwnerIdAsync(CancellationToken ct = default); Task<string?> UserSubAsync(CancellationToken ct = default); Task<string?> DataBucketAsync(CancellationToken ct = default); }
public interface IOrdersListStore { Task PutAsync(string key, string text, CancellationToken ct = default); Task<(string Envelope, long AgeMs)?> PeekAgedAsync(string key, CancellationToken ct = default); }
