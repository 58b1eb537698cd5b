using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Pos.Catalog;
using Garvora.Pos.Scan;
using Garvora.Pos.Taking;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using InventoryIndex = Garvora.Pos.Catalog.InventoryIndex;
using ScanProduct = Garvora.Pos.Catalog.ScanProduct;

namespace Garvora.Pos.Controller;

/// <summary>
/// POS order flow as a state machine. State is immutable records replaced via <c>with</c>.
/// </summary>
public sealed partial class PosOrderController : IAsyncDisposable
{

    /// <summary>Patch a location's menu-period override in the host's locations and on the open
    /// screen, without refetching.</summary>
    public void ApplyMenuPeriod(string locationId, MenuPeriodOverride? active)
    {
        _orders.PatchLocations(l => l.Id == locationId ? l with { MenuPeriod = active } : l);
        SetTaking(t =>
        {
            // A screen on another location, or with no location, is left as is.
            if (t.Location?.Id != locationId)
            {
                return t;
            }

            LocationInfo patched = t.Location with { MenuPeriod = active };
            return t with { Location = patched };
        });
    }
}
