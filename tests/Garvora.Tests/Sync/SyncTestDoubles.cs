using System.Net;
using System.Net.Sockets;
using Garvora.Auth;
using Garvora.Auth.Social;
using Garvora.Core.Config;
using Garvora.Core.Platform;
using Garvora.Core.Session;
using Garvora.Core.Storage;
using Garvora.Sync;
using Garvora.Sync.Autonomy;

namespace Garvora.Tests.Sync;

internal static class SyncTestNet
{
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>The cloud storage of a device that never signed in: every bucket read and write fails.</summary>
    public static IS3Storing NoCloud() => AuthServices.Create(new MemorySecretStore(), new AppDataLayout(TempDir()),
        new SocialAppConfig("owner", "garvora"), _ => false).Storage;

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "garvora-sync-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>The venue's mDNS as one shared list: what a node advertises, every node sees.</summary>
internal sealed class SharedLanDiscovery
{
    private readonly List<LanAdvert> _adverts = [];

    /// <summary>One node's discovery on the venue network; a null advert withdraws its own.</summary>
    public ILanDiscovery Join() => new Member(this);

    private sealed class Member(SharedLanDiscovery venue) : ILanDiscovery
    {
        private LanAdvert? _mine;

        public void Advertise(LanAdvert? ad)
        {
            lock (venue._adverts)
            {
                if (_mine is not null) venue._adverts.Remove(_mine);
                _mine = ad;
                if (ad is not null) venue._adverts.Add(ad);
            }
        }

        public IReadOnlyList<LanAdvert> Adverts { get { lock (venue._adverts) return [.. venue._adverts]; } }

        public void Close() => Advertise(null);
    }
}
