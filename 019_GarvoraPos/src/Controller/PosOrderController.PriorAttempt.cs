/*
 * Adds to the partial controller a private nested enum of four explicitly numbered states, so each
 * number stays fixed even if members are reordered.
 */
using Garvora.Core;
using Garvora.Core.Models;
using Garvora.Core.Orders;
using Garvora.Device;
using Garvora.Orders;
using Garvora.Orders.RuSale;
using Garvora.Orders.Taking;
using Garvora.Print;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.OrderKitchen;
using Garvora.Pos.Print;
using Garvora.Pos.Taking;
using Garvora.Sync;
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController : IAsyncDisposable
{

    private enum PriorAttempt
    {
        /// <summary>
        /// None is 0, so it is the value a default or unassigned PriorAttempt holds.
        /// </summary>
        None = 0,
        Landed = 1,
        Unknown = 2,
        Unreadable = 3,
    }
}
