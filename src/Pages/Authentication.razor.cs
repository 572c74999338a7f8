using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;

namespace GARVALIA.InfoNiv.Client.Pages;

/// <summary>
/// Answers the MSAL routes: App sends anonymous users to authentication/login and MainLayout signs
/// out through authentication/logout.
/// </summary>
[Route("/authentication/{action}")]
public class Authentication : ComponentBase
{
    [Parameter]
    public string? Action { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RemoteAuthenticatorView>(0);
        builder.AddComponentParameter(1, "Action", Action);
        builder.CloseComponent();
    }
}
