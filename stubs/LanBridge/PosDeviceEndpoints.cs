// Stand-in for the LAN hardware bridge: the till's (019 Pos) PosDevice side.
namespace Garvora.LanBridge.Stub;

public static class PosDeviceEndpoints
{
    public static WebApplication MapPosDeviceEndpoints(this WebApplication app, Func<HttpRequest, bool> paired)
    {
        return app;
    }
}
