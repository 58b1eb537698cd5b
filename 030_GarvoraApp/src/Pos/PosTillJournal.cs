using System.Net.Http;
using Garvora.Core.Net;
using Garvora.Core.Platform;
using Garvora.Core.Session;
using Garvora.Core.Storage;
using Garvora.Pos.Sync;
using Garvora.Sync;

namespace Garvora.App.Pos;

/// <summary>
/// The till's own journal, one composition for the till and for the station a dormant account opens: the 003 runtime
/// of the <c>pos</c> surface under the till's folder, its shift and receipt commands sent to the staff backend
/// (<c>rpc:&lt;endpoint&gt;:&lt;action&gt;</c>, as 003 routes them) by <see cref="RpcHttpTransport"/>, order writes as signals;
/// it drains whenever the backend is reachable again.
/// </summary>
internal static class PosTillJournal
{
    public static (SyncRuntime Sync, RpcHttpTransport Rpc) Compose(string dir, IS3Storing storage, ISessionProviding sessions,
        string installationId, INetworkSignals? online, HttpClient? http)
    {
        var brand = sessions.Brand;
        var rpc = new RpcHttpTransport(endpoint => $"{brand.ApiBase.TrimEnd('/')}/{endpoint}",
            async () => await sessions.CurrentIdTokenAsync(), new OpsReceiptHttp(new SessionReceiptAuth(sessions), http),
            ShiftJournal.Ids, http);
        return (new SyncRuntime("pos", new AppDataLayout(dir), storage, sessions, installationId: installationId,
            extraTransports: [(RpcCommands.RouteMatch, rpc)], networkSignals: online, http: http), rpc);
    }
}
