/*
 * Builds its markup directly with a RenderTreeBuilder: a nav wrapper around a NavLink whose text
 * comes from the injected localizer at each render.
 */
using GARVALIA.InfoNiv.Core.Shared.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.Localization;

namespace GARVALIA.InfoNiv.Client.Layout;

/// <summary>
/// Sidebar menu rendered by MainLayout: a single link to the search page.
/// </summary>
public class NavMenu : ComponentBase
{
    [Inject]
    private IStringLocalizer<InfoNivStrings> L { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "class", "nav flex-column");
        builder.OpenComponent<NavLink>(2);
        builder.AddComponentParameter(3, "class", "nav-link");
        builder.AddComponentParameter(4, "href", "");
        // With an empty href, All marks the link active only on the root address itself; prefix
        // matching would light it on every page.
        builder.AddComponentParameter(5, "Match", NavLinkMatch.All);
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(lien => lien.AddContent(7, L[InfoNivStrings.RechercheDesAssureurs].Value)));
        builder.CloseComponent();
        builder.CloseElement();
    }
}
