// Stand-in for the product's own HTTP backend: the staff-backend calls of the till (019 Pos, Base).
namespace Garvora.Backend;

public static class PosBaseEndpoints
{
    public static WebApplication MapPosBaseEndpoints(this WebApplication app)
    {
        return app;
    }
}
