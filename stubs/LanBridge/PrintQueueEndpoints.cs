// Stand-in for the LAN hardware bridge: the till's (019 Pos) PrintQueue side.
namespace Garvora.LanBridge.Stub;

public static class PrintQueueEndpoints
{
    public static WebApplication MapPrintQueueEndpoints(this WebApplication app, Func<HttpRequest, bool> paired)
    {
        return app;
    }
}
