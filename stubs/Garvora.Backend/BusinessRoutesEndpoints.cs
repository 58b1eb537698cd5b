// Stand-in for the product's own HTTP backend: the back office's BusinessRoutes calls.
namespace Garvora.Backend;

public static class BusinessRoutesEndpoints
{
    public static WebApplication MapBusinessRoutesEndpoints(this WebApplication app)
    {
        return app;
    }
}
