/*
 * Root component that routes every request and wraps the router in CascadingAuthenticationState,
 * so AuthorizeRouteView and AuthorizeView below it receive the current sign-in state. The Router
 * finds routable pages in this assembly. A matched route is rendered through AuthorizeRouteView
 * with MainLayout as the default layout, and an unmatched route gets a localized title and message
 * inside the same layout. Signed-out visitors who reach a protected page are sent to the login
 * route, while signed-in users without permission see a localized alert.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using MudBlazor;
using GARVALIA.InfoNiv.Client.Layout;
using GARVALIA.InfoNiv.Client.Pages;
using GARVALIA.InfoNiv.Core.Shared.Resources;

namespace GARVALIA.InfoNiv.Client
{
    public class App : ComponentBase
    {
        [Inject]
        private IStringLocalizer<InfoNivStrings> L { get; set; } = null!;
        [Inject]
        private IJSRuntime JSRuntime { get; set; } = null!;
        [Inject]
        private HttpClient Http { get; set; } = null!;
        [Inject]
        private NavigationManager Navigation { get; set; } = null!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The cascade must enclose the Router so that AuthorizeRouteView and any AuthorizeView
            // in the layout or pages can read the authentication state.
            builder.OpenComponent<CascadingAuthenticationState>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(routerBuilder =>
            {
                routerBuilder.OpenComponent<Router>(2);
                routerBuilder.AddComponentParameter(3, "AppAssembly", typeof(App).Assembly);
                routerBuilder.AddAttribute(4, "Found", (RenderFragment<RouteData>)(routeData => foundBuilder =>
                {
                    foundBuilder.OpenComponent<AuthorizeRouteView>(5);
                    foundBuilder.AddComponentParameter(6, "RouteData", routeData);
                    foundBuilder.AddComponentParameter(7, "DefaultLayout", typeof(MainLayout));
                    // This runs only when the page's authorization check fails, and context
                    // carries the user state that was checked.
                    foundBuilder.AddAttribute(8, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => notAuthorizedBuilder =>
                    {
                        // A missing or signed-out identity counts as not authenticated, and
                        // nothing is rendered because navigation replaces the page. Only an
                        // authenticated user who lacks permission reaches the alert below.
                        if (context.User?.Identity?.IsAuthenticated != true)
                        {
                            // The relative path resolves against the app base URI. It uses no
                            // forced reload and adds a new history entry instead of replacing the
                            // current one.
                            Navigation.NavigateTo("authentication/login", false, false);
                            return;
                        }

                        notAuthorizedBuilder.OpenElement(9, "p");
                        notAuthorizedBuilder.AddAttribute(10, "role", "alert");
                        notAuthorizedBuilder.AddContent(11, L[InfoNivStrings.ErreurPasAutorise].Value);
                        notAuthorizedBuilder.CloseElement();
                    }));
                    foundBuilder.CloseComponent();

                    // After each navigation, focus moves to the first h1 on the new page.
                    foundBuilder.OpenComponent<FocusOnNavigate>(13);
                    foundBuilder.AddComponentParameter(14, "RouteData", routeData);
                    foundBuilder.AddComponentParameter(15, "Selector", "h1");
                    foundBuilder.CloseComponent();
                }));
                // This fragment is used when no page in the assembly matches the URI. The page has
                // no AuthorizeRouteView, so it sets its own title and wraps its message in
                // MainLayout through LayoutView.
                routerBuilder.AddAttribute(16, "NotFound", (RenderFragment)(notFoundBuilder =>
                {
                    notFoundBuilder.OpenComponent<PageTitle>(17);
                    notFoundBuilder.AddAttribute(18, "ChildContent", (RenderFragment)(titleBuilder =>
                    {
                        titleBuilder.AddContent(19, L[InfoNivStrings.ErreurPageNonTrouvee].Value);
                    }));
                    notFoundBuilder.CloseComponent();

                    notFoundBuilder.OpenComponent<LayoutView>(21);
                    notFoundBuilder.AddComponentParameter(22, "Layout", typeof(MainLayout));
                    notFoundBuilder.AddAttribute(23, "ChildContent", (RenderFragment)(layoutBuilder =>
                    {
                        layoutBuilder.OpenElement(24, "p");
                        layoutBuilder.AddAttribute(25, "role", "alert");
                        layoutBuilder.AddContent(26, L[InfoNivStrings.ErreurPageNonTrouveeMessage].Value);
                        layoutBuilder.CloseElement();
                    }));
                    notFoundBuilder.CloseComponent();
                }));
                routerBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
