/*
 * Loads a location's ordering menu in two passes: a cached copy is read and applied first, then a
 * network copy is fetched and applied over it. Cancellation escapes from both passes, while any
 * other failure counts as no data.
 */
using System.Buffers;
using System.Collections.Concurrent;
using Garvora.Auth;
using Garvora.Core;
using Garvora.Core.Models;
using Garvora.Core.Orders;
using Garvora.Device;
using Garvora.Orders;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Data;
using Garvora.Pos.Taking;
using Garvora.Print;
using Garvora.Scan;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController : IAsyncDisposable
{
    // The menu-backed taking session, stale-while-revalidate: the
    // cached menu is applied immediately, then the network copy
    // repaints the screen when it answers.
    private async Task LoadTakingMenuAsync(Location loc, CancellationToken ct)
    {
        CachedMenu? cached = null;
        try
        {
            // When the option is set, the synchronous cache read runs on the thread pool;
            // otherwise it runs on the calling thread.
            cached = _o.OffloadMenuCacheRead
                ? await Task.Run(() => _s.Menu.PeekMenu(loc.S3Prefix, _o.Locale), ct)
                : _s.Menu.PeekMenu(loc.S3Prefix, _o.Locale);
        }
        catch (OperationCanceledException) { throw; }
        catch { cached = null; }
        // Checked after the read, so a cancelled load applies no cached menu.
        ct.ThrowIfCancellationRequested();
        if (cached is not null)
            ApplyMenu(cached.Menu, null, loc.Id);

        CdnMenu? net = null;
        try { net = await _s.Menu.FetchMenuOrNullAsync(
            loc.S3Prefix, _o.Locale, ct); }
        catch (OperationCanceledException) { throw; }
        catch { net = null; }
        // Likewise, a cancelled load applies no fetched menu and leaves the taking state
        // untouched.
        ct.ThrowIfCancellationRequested();
        // With no network menu, a missing cache timestamp is recorded as 0.
        if (net is not null)
            ApplyMenu(net, null, loc.Id);
        else if (cached is not null)
            // Offline-but-warm: repaint against the cache. The stamp
            // tells how old the data is.
            SetTaking(t => t with
            {
                Loading = false,
                MenuCachedAtMs = cached.FetchedAtMs ?? 0,
                MenuLoadFailed = false,
            });
        else
            SetTaking(t => t with
            {
                Loading = false,
                MenuLoadFailed = true,
            });
    }
}
