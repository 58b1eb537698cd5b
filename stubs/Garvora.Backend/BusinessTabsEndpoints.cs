// Stand-in for the product's own HTTP backend: the back office's BusinessTabs calls.
namespace Garvora.Backend;

public static class BusinessTabsEndpoints
{
    public static WebApplication MapBusinessTabsEndpoints(this WebApplication app)
    {
        return app;
    }
}
