using System.Text.Json.Nodes;
using Garvora.Sync;

namespace Garvora.Tsd.Moves;

/// <summary>
/// The single injection point for every Moves flow (Move / Inventory / Display / MovesMenu).
/// Flows consume these primitives instead of creating clients themselves. <see cref="From"/>
/// builds them from an operation context; tests supply fakes.
/// </summary>
public sealed class MovesDeps
{
    /// <summary>The operation kind carried from <see cref="Garvora.Tsd.Shell.TsdOperationContext.Kind"/>.</summary>
    public required TsdOperationKind Kind { get; init; }

    /// <summary>Session identifier of the operation, if any.</summary>
    public string? SessionId { get; init; }

    /// <summary>The session-owner identity.</summary>
    public required TsdSessionClient.Who Who { get; init; }

    /// <summary>Session client for assortment / warehouses.</summary>
    public required TsdSessionClient Client { get; init; }

    /// <summary>The data snapshot.</summary>
    public required ISnapshotStore Snapshot { get; init; }

    /// <summary>The scope the visible data is filtered to.</summary>
    public required string Scope { get; init; }

    /// <summary>Snapshot metadata accessor.</summary>
    public required Func<SnapshotMeta> Meta { get; init; }

    /// <summary>Runtime store for the Moves flows.</summary>
    public required MovesStore Store { get; init; }

    /// <summary>Optional photo uploader.</summary>
    public IPhotoUploader? Uploader { get; init; }

    /// <summary><c>Online</c> probe evaluated at commit time.</summary>
    public Func<bool> Online { get; init; } = () => true;

    /// <summary>Feedback on the outcome (<see cref="TsdScanEventClass"/>).</summary>
    public Action<TsdScanEventClass> Feedback { get; init; } = _ => { };

    /// <summary>The blocking post of a local session; defaults to a failed write.</summary>
    public Func<
        TsdLocalSession,
        Task<Garvora.Sync.AwaitOutcome>> Post
    { get; init; } = _ => Task.FromResult<Garvora.Sync.AwaitOutcome>(
        new Garvora.Sync.AwaitOutcome.WriteFailed("no-post"));

    /// <summary>Arbitrary request JSON posted to a path, returning the response JSON.</summary>
    public Func<string, JsonObject, System.Threading.Tasks.Task<TsdApiResult<JsonObject>>> Read { get; init; }
        = (_, _) => Task.FromResult<TsdApiResult<JsonObject>>(
            new TsdApiResult<JsonObject>.Network("offline"));

    /// <summary>Warehouse list lookup.</summary>
    public Func<Task<TsdApiResult<System.Collections.Generic.IReadOnlyList<TsdWarehouse>>>> Warehouses { get; init; }
        = () => Task.FromResult<TsdApiResult<System.Collections.Generic.IReadOnlyList<TsdWarehouse>>>(
            new TsdApiResult<System.Collections.Generic.IReadOnlyList<TsdWarehouse>>.Network("offline"));

    /// <summary>
    /// Wall-clock time in Unix milliseconds, UTC. For example, 1.5 seconds after the epoch is 1500.
    /// Tests can replace it for deterministic timestamps.
    /// </summary>
    public Func<long> Clock { get; init; } = () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Binds every primitive to the operation context. The store is keyed by runtime layout and
    /// operator identity, so each operator gets a separate MovesStore. Posts always pass true to
    /// PostAsync.
    /// </summary>
    public static MovesDeps From(
        Garvora.Tsd.Shell.TsdOperationContext ctx, IPhotoUploader? uploader = null) => new()
        { Kind = ctx.Kind, SessionId = ctx.SessionId, Who = ctx.Who,
          Client = ctx.Client, Snapshot = ctx.Snapshot, Scope = ctx.Scope,
          Meta = ctx.Meta,
          Store = MovesStore.For(ctx.Runtime.Layout, ctx.Who.Identity),
          Online = ctx.Online, Feedback = ctx.Feedback,
          Post = s => ctx.PostAsync(s, true),
          Read = (path, body) =>
          {
              // The caller's body is deep-cloned so adding the owner id never mutates the
              // JsonObject the flow passed in; that object can be reused or re-posted without
              // picking up a stale userId.
              var req = (JsonObject)body.DeepClone();
              // Every request carries the session owner's id and overwrites any userId the caller
              // set, so flows cannot post on behalf of another operator.
              req["userId"] = ctx.Who.OwnerId;
              // The identity projection returns the response JSON unchanged; errors come back as
              // TsdApiResult variants rather than exceptions.
              return ctx.Api.PostJsonAsync(path, req, j => j);
          },
          Warehouses = () => ctx.Api.WarehousesAsync(),
          Uploader = uploader };
}
