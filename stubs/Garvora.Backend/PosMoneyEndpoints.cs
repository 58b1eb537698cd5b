// Stand-in for the product's own HTTP backend: the staff-backend calls of the till (019 Pos, Money).
namespace Garvora.Backend;

public static class PosMoneyEndpoints
{
    public static WebApplication MapPosMoneyEndpoints(this WebApplication app)
    {
        return app;
    }
}
