/*
 * Page frame that shows the navigation menu, a user header, the logo row, an optional environment
 * notice and the routed page body, together with the MudBlazor theme and providers.
 * OnInitializedAsync first reports the current culture to the server. It then splits on the URI:
 * upload URIs must carry a jetonID token that the server validates, and any other URI renders
 * straight away. isLoading holds back the page body until that decision is made. After a
 * successful validation, User supplies the header name and the access token cascaded to pages.
 * When the token is missing or rejected, the browser leaves for the configured InfoZoneBaseUrl.
 */
using GARVALIA.InfoNiv.Core.Shared.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using System.Globalization;
using System.Text;
using GARVALIA.InfoNiv.Client.Components;
using GARVALIA.InfoNiv.Core.Shared.Dtos;
using MudBlazor;
using MudBlazor.Utilities;
using System.Net.Http.Json;

namespace GARVALIA.InfoNiv.Client.Layout;

public partial class MainLayout : LayoutComponentBase
{
    /// <summary>
    /// Inline SVG path markup passed as the StartIcon of the logout button in RenderUserHeader.
    /// </summary>
    private const string LogoutIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 7l-1.41 1.41L18.17 11H8v2h10.17l-2.58 2.58L17 17l5-5zM4 5h8V3H4c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h8v-2H4V5z\"/>";

    [SupplyParameterFromQuery(Name = "lang")]
    private string? Langue { get; set; }

    /// <summary>
    /// Filled from the jetonID query value. On upload URIs a null value sends the browser away
    /// without any server call.
    /// </summary>
    [SupplyParameterFromQuery(Name = "jetonID")]
    private string? Jeton { get; set; }

    /// <summary>
    /// Built once in OnInitializedAsync and shown in the environment alert.
    /// </summary>
    private string MessageEnv = string.Empty;
    /// <summary>
    /// Starts true so the overlay replaces Body until initialization decides. It stays true on
    /// upload URIs whose token is absent or rejected, while the browser is redirected.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// Set to true on upload URIs so the culture selector is not rendered there.
    /// </summary>
    private bool hideCultureDropdown;

    /// <summary>
    /// Set only from a successful ValiderJeton response. When non-null, it drives the signed-out
    /// header and supplies the cascaded access token.
    /// </summary>
    private JWTTokenResponseDto? User { get; set; }

    /// <summary>
    /// Cleared by the alert's close icon. Nothing in this class sets it back, so the alert stays
    /// hidden for the life of this layout instance.
    /// </summary>
    private bool showEnvAlert = true;

    [CascadingParameter]
    private Task<AuthenticationState>? authenticationState { get; set; }

    [Inject]
    private IWebAssemblyHostEnvironment _env { get; set; } = null!;

    [Inject]
    private IConfiguration _configuration { get; set; } = null!;
    [Inject]
    private IHttpClientFactory _clientFactory { get; set; } = null!;
    [Inject]
    private HttpClient Http { get; set; } = null!;
    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "sidebar");
        builder.OpenComponent<NavMenu>(4);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(5, "main");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "top-row px-4");
        builder.OpenComponent<AuthorizeView>(8);
        // A visitor not signed in through MSAL gets a header only when a validated token user
        // exists. That header's button calls redirectToLogin instead of the MSAL logout.
        builder.AddComponentParameter(9, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => content =>
        {
            if (User != null)
            {
                RenderUserHeader(content, User?.NomUtilisateur, redirectToLogin);
            }
        }));
        // A user signed in through MSAL sees their identity name, and the button signs them out
        // through Logout.
        builder.AddComponentParameter(10, "Authorized", (RenderFragment<AuthenticationState>)(context => content =>
        {
            RenderUserHeader(content, context.User.Identity?.Name, Logout);
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "row");
        builder.AddMarkupContent(13, "<div class=\"col\" style=\"padding-right: 0;\"><a class=\"navbar-brand\" target=\"_blank\" href=\"https://www.organization.example/\"><img src=\"/logos/garvalia-logo-transparent.png\" height=\"70\" alt=\"GARVALIA Logo\"></a></div>\n");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "col");
        builder.AddAttribute(16, "style", "display: flex;justify-content: flex-end; align-items: center; padding-left: 0;");
        if (!hideCultureDropdown)
        {
            builder.OpenComponent<CultureDropDown>(17);
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "row");
        // The alert shows in every environment except "prod" until it is closed. For example,
        // "test" shows the localized Test name. An environment outside the mapping in
        // GetEnvLocalizedName shows the message with an empty name.
        if (!_env.IsEnvironment("prod") && showEnvAlert)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "col");
            builder.OpenComponent<MudAlert>(22);
            builder.AddComponentParameter(23, "Severity", Severity.Info);
            builder.AddComponentParameter(24, "ShowCloseIcon", true);
            builder.AddComponentParameter(25, "CloseIconClicked", EventCallback.Factory.Create<MudAlert>(this, () => { showEnvAlert = false; }));
            builder.AddComponentParameter(26, "ChildContent", (RenderFragment)(content => content.AddContent(27, MessageEnv)));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(28, "article");
        builder.AddAttribute(29, "class", "content px-4");
        // While loading, Body is not placed in the tree at all, so the routed page is not created
        // until isLoading turns false.
        if (isLoading)
        {
            builder.OpenComponent<MudOverlay>(30);
            builder.AddComponentParameter(31, "Visible", true);
            builder.AddComponentParameter(32, "DarkBackground", true);
            builder.AddComponentParameter(33, "Absolute", true);
            builder.AddComponentParameter(34, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudProgressCircular>(35);
                content.AddComponentParameter(36, "Color", Color.Secondary);
                content.AddComponentParameter(37, "Indeterminate", true);
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else
        {
            // Pages under this layout can read the token through a cascading parameter named
            // "AccessToken". It is null whenever User is null, as on every non-upload URI.
            builder.OpenComponent<CascadingValue<string>>(38);
            builder.AddComponentParameter(39, "Value", User?.AccessToken);
            builder.AddComponentParameter(40, "Name", "AccessToken");
            builder.AddComponentParameter(41, "ChildContent", (RenderFragment)(content => content.AddContent(42, Body)));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(43, "<style>\n    .logoutButton .mud-button-label {\n        padding-bottom: 3px;\n    }\n</style>\n");

        // These providers sit in the layout once, so MudBlazor themes, dialogs, snackbars and
        // popovers work on every page rendered inside it.
        builder.OpenComponent<MudThemeProvider>(44);
        builder.AddComponentParameter(45, "Theme", GarvaliaCustomTheme);
        builder.CloseComponent();
        builder.OpenComponent<MudDialogProvider>(46);
        builder.CloseComponent();
        builder.OpenComponent<MudSnackbarProvider>(47);
        builder.CloseComponent();
        builder.OpenComponent<MudPopoverProvider>(48);
        builder.CloseComponent();
    }

    /// <summary>
    /// Writes the welcome text, the user name and a logout button into the caller's builder. The
    /// sequence numbers restart at 0 because each call renders inside its own fragment.
    /// </summary>
    private void RenderUserHeader(RenderTreeBuilder builder, string? userName, Action onLogoutClick)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "style", "color:var(--garvalia-blanc-libelle)");
        builder.AddContent(2, L[InfoNivStrings.Bienvenue].Value);
        // The non-breaking space keeps the comma and the following name from wrapping apart.
        builder.AddContent(3, ",\u00A0");
        builder.CloseElement();
        builder.AddMarkupContent(4, "\n");
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "pr-2");
        builder.AddAttribute(7, "style", "color:var(--garvalia-orange)");
        builder.AddContent(8, userName);
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n");
        builder.OpenComponent<MudButton>(10);
        builder.AddComponentParameter(11, "Class", "logoutButton");
        builder.AddComponentParameter(12, "Variant", Variant.Text);
        builder.AddComponentParameter(13, "StartIcon", LogoutIcon);
        builder.AddComponentParameter(14, "Size", Size.Small);
        builder.AddComponentParameter(15, "Color", Color.Secondary);
        // The callback is created with this layout as receiver, so the layout re-renders after
        // onLogoutClick runs.
        builder.AddComponentParameter(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onLogoutClick));
        builder.AddComponentParameter(17, "ChildContent", (RenderFragment)(inner => inner.AddContent(18, L[InfoNivStrings.SeDeconnecter].Value)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs once per layout instance, and every branch ends with a state change so the render
    /// reflects the result.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var NoAuthenticationClient = _clientFactory.CreateClient("ServerAPI.NoAuthenticationClient");

        // Sends the culture name, such as "fr-CA", as a JSON string without an access token. The
        // call is awaited before anything else, and its response is not inspected.
        await NoAuthenticationClient.PostAsJsonAsync("/api/Langage", CultureInfo.CurrentCulture.Name);

        // The check matches "upload" anywhere in the full URI text, query string included.
        if (Navigation.Uri.Contains("upload"))
        {
            // The second AppendFormat gets no arguments, so the localized text must hold no format
            // placeholders.
            MessageEnv = new StringBuilder().AppendFormat(L[InfoNivStrings.MessageEnv], GetEnvLocalizedName()).AppendFormat(L[InfoNivStrings.MsgSoumettreDonneesFictives]).ToString();
            hideCultureDropdown = true;

            if (Jeton != null)
            {
                // For example, jetonID=abc posts the JSON string "abc". A success status means the
                // body is read as the JWT token response.
                var response = await NoAuthenticationClient.PostAsJsonAsync("/api/Compte/ValiderJeton", Jeton);
                if (response.IsSuccessStatusCode)
                {
                    User = await response.Content.ReadFromJsonAsync<JWTTokenResponseDto>();
                    isLoading = false;
                }
                else
                {
                    // forceLoad true makes a full browser load. A missing InfoZoneBaseUrl key
                    // gives an empty string, which resolves to the app base URI.
                    Navigation.NavigateTo(_configuration["InfoZoneBaseUrl"] ?? "", true);
                }
            }
            else
            {
                Navigation.NavigateTo(_configuration["InfoZoneBaseUrl"] ?? "", true);
            }
        }
        else
        {
            // Non-upload URIs need no token: the selector shows and the body renders at once.
            MessageEnv = new StringBuilder().AppendFormat(L[InfoNivStrings.MessageEnv], GetEnvLocalizedName()).AppendFormat(L[InfoNivStrings.MsgDonneesFictives]).ToString();
            hideCultureDropdown = false;
            isLoading = false;
        }

        await base.OnInitializedAsync();
        StateHasChanged();

    }
    /// <summary>
    /// Goes through the authentication logout route, with "/" as the place to return after
    /// sign-out.
    /// </summary>
    private void Logout()
    {
        Navigation.NavigateToLogout("/authentication/logout", "/");
    }

    /// <summary>
    /// Performs no MSAL sign-out. It only sends the token-based user to InfoZoneBaseUrl with a full
    /// page load.
    /// </summary>
    private void redirectToLogin()
    {
        Navigation.NavigateTo(_configuration["InfoZoneBaseUrl"] ?? "", true);
    }

    /// <summary>
    /// Maps "Development" to the Local string, "dev" to Development and "test" to Test. Any other
    /// environment yields an empty string.
    /// </summary>
    private string GetEnvLocalizedName()
    {
        if (_env.IsEnvironment("Development"))
        {
            return L[InfoNivStrings.Local];
        }
        else if (_env.IsEnvironment("dev"))
        {
            return L[InfoNivStrings.Development];
        }
        else if (_env.IsEnvironment("test"))
        {
            return L[InfoNivStrings.Test];
        }

        return string.Empty;
    }

    /// <summary>
    /// Light and dark palettes differ only in shade: both use blue as primary and orange as
    /// secondary. The theme is passed to MudThemeProvider in BuildRenderTree.
    /// </summary>
    MudTheme GarvaliaCustomTheme = new()
    {
        PaletteLight = new PaletteLight()
        {
            Primary = Colors.Blue.Darken1,
            Secondary = Colors.Orange.Darken1
        },
        PaletteDark = new PaletteDark()
        {
            Primary = Colors.Blue.Lighten1,
            Secondary = Colors.Orange.Lighten1
        },

    };
}
