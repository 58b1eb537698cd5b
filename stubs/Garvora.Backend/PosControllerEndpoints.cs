// Stand-in for the product's own HTTP backend: the staff-backend calls of the till (019 Pos, Controller).
namespace Garvora.Backend;

public static class PosControllerEndpoints
{
    public static WebApplication MapPosControllerEndpoints(this WebApplication app)
    {
        return app;
    }
}
