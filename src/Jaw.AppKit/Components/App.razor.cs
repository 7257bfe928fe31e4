/*
 * Builds the HTML document every page renders into: the head holds page metadata, the shared
 * stylesheet and the bench layout styles, and the body hosts the router. The head outlet and the
 * router both run in interactive server mode, so pages can handle events over a live connection.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Jaw.AppKit.Components;

/// <summary>The shell the studio's pages render into.</summary>
public class App : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<!DOCTYPE html>\r\n");
        __builder.OpenElement(1, "html");
        __builder.AddAttribute(2, "lang", "en");
        __builder.OpenElement(3, "head");
        __builder.AddMarkupContent(4, "<meta charset=\"utf-8\">\r\n    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\r\n    ");
        // The base href of "/" makes relative URLs such as the stylesheet path resolve from the
        // site root, whatever the current page address is.
        __builder.AddMarkupContent(5, "<title>jaw-app</title>\r\n    <base href=\"/\">\r\n    <link rel=\"stylesheet\" href=\"_content/Jaw.Client.UI/jaw.css\">\r\n    ");
        __builder.AddMarkupContent(6, "<style>\r\n        body { margin: 0; }\r\n        .bench { max-width: 760px; margin: 0 auto; padding: 1rem; }\r\n        .bench-bar { display: flex; flex-wrap: wrap; gap: 0.5rem; align-items: center; margin-bottom: 1rem; }\r\n        .bench-bar label { display: flex; gap: 0.3rem; align-items: center; }\r\n        .bench-problems { border: 1px solid; border-radius: 6px; padding: 0.5rem 1rem; }\r\n    </style>\r\n    ");
        __builder.OpenComponent<HeadOutlet>(7);
        // The head outlet gets the same interactive mode as the router, so head content set by an
        // interactive page can update too.
        __builder.AddComponentRenderMode(RenderMode.InteractiveServer);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(8, "\r\n");
        __builder.OpenElement(9, "body");
        __builder.OpenComponent<Routes>(10);
        __builder.AddComponentRenderMode(RenderMode.InteractiveServer);
        __builder.CloseComponent();
        // The framework script comes after the router inside the body and starts the connection
        // that makes the interactive components live.
        __builder.AddMarkupContent(11, "\r\n    <script src=\"_framework/blazor.web.js\"></script>");
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
