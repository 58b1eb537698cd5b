/*
 * Declares a kiosk probe that lists terminals and reports one device's availability. Both calls
 * are cancellable and default to no token.
 */
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Pos.Card;

namespace Garvora.Pos.Kiosk;

public interface IKioskTerminalProbe
{
    Task<TerminalList> ListTerminalsAsync(CancellationToken ct = default);
    Task<TerminalAvailability> StatusOfAsync(string deviceId, CancellationToken ct = default);
}
