/*
 * Routes each request to the page in App's assembly whose route matches, handing the route data to
 * a RouteView that renders that page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;

namespace Jaw.AppKit.Components;

/// <summary>Finds each page in this assembly and renders it.</summary>
public class Routes : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Router>(0);
        __builder.AddComponentParameter(1, "AppAssembly", typeof(App).Assembly);
        // The Found fragment takes the matched route data and builds the page view on its own
        // nested builder.
        __builder.AddAttribute(2, "Found", (RenderFragment<Microsoft.AspNetCore.Components.RouteData>)(routeData => __builder2 =>
        {
            __builder2.OpenComponent<RouteView>(3);
            __builder2.AddComponentParameter(4, "RouteData", routeData);
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }
}
