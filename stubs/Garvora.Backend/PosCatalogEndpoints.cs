// Stand-in for the product's own HTTP backend: the staff-backend calls of the till (019 Pos, Catalog).
namespace Garvora.Backend;

public static class PosCatalogEndpoints
{
    public static WebApplication MapPosCatalogEndpoints(this WebApplication app)
    {
        return app;
    }
}
