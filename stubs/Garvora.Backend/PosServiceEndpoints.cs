// Stand-in for the product's own HTTP backend: the staff-backend calls of the till (019 Pos, Service).
namespace Garvora.Backend;

public static class PosServiceEndpoints
{
    public static WebApplication MapPosServiceEndpoints(this WebApplication app)
    {
        return app;
    }
}
