namespace MelviNex;

/// <summary>
/// A route factory over a function, so that a page with constructor arguments can be registered.
/// </summary>
public class FuncRouteFactory(Func<Element> create) : RouteFactory
{
    public override Element GetOrCreate() => create();

    public override Element GetOrCreate(IServiceProvider services) => create();
}

public static class RoutingExtensions
{
    extension(Routing)
    {
        /// <summary>
        /// Registers the route, replacing an earlier registration of it instead of clashing.
        /// </summary>
        public static void RegisterRouteOnce(string route, RouteFactory factory)
        {
            Routing.UnRegisterRoute(route);
            Routing.RegisterRoute(route, factory);
        }
    }
}
