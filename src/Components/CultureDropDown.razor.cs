using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.JSInterop;


namespace GARVALIA.InfoNiv.Client.Components;

public partial class CultureDropDown : ComponentBase
{
    [Inject] 
    private  HttpClient Http { get; set; }
    
    
    private CultureInfo[] supportedCultures = new[]
    {
        new CultureInfo("fr-CA"),
        new CultureInfo("en-US")
    };

    /// <summary>
    /// This reads the process-wide default once, when the component is created; if no default is
    /// set it is null, and the select shows the "Lang" placeholder.
    /// </summary>
    private CultureInfo selectedCulture = CultureInfo.DefaultThreadCurrentCulture;

    /// <summary>
    /// Any culture other than the two listed shows as an empty label.
    /// </summary>
    private Func<CultureInfo, string> cultureConverter =
        c => c.CompareInfo.Name switch
        {
            "en-US" => "English",
            "fr-CA" => "Français",
            _ => ""
        };

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<style>\r\n    .dropdown-culture .mud-input {\r\n        margin-top: 0px !important;\r\n    }\r\n\r\n    .dropdown-culture .mud-select-input {\r\n        font-weight: bold;\r\n        color: var(--garvalia-orange);\r\n    }\r\n</style>\r\n\r\n");
        __builder.OpenElement(1, "div");
        __builder.AddAttribute(2, "style", "width:8rem");
        __builder.OpenComponent<MudBlazor.MudSelect<System.Globalization.CultureInfo>>(3);
        __builder.AddComponentParameter(4, "Class", (object)"dropdown-culture px-4");
        __builder.AddComponentParameter(5, "ToStringFunc", (object)(cultureConverter));
        __builder.AddComponentParameter(6, "Placeholder", (object)("Lang"));
        __builder.AddComponentParameter(7, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Globalization.CultureInfo>(selectedCulture));
        __builder.AddComponentParameter(8, "AnchorOrigin", MudBlazor.Origin.BottomCenter);
        __builder.AddComponentParameter(9, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Globalization.CultureInfo>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Globalization.CultureInfo>((object)this, ApplySelectedCultureAsync)));
        __builder.AddComponentParameter(10, "AdornmentColor", MudBlazor.Color.Tertiary);
        __builder.AddComponentParameter(11, "Variant", MudBlazor.Variant.Text);
        __builder.AddComponentParameter(12, "Dense", true);
        __builder.AddComponentParameter(13, "Margin", MudBlazor.Margin.Dense);
        __builder.AddAttribute(14, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            // The order of this array sets the order of the menu items.
            foreach (var culture in supportedCultures)
            {
                __builder2.OpenComponent<MudBlazor.MudSelectItem<System.Globalization.CultureInfo>>(15);
                __builder2.AddComponentParameter(16, "Value", culture);
                __builder2.CloseComponent();
            }

        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
    }

    private async Task ApplySelectedCultureAsync(CultureInfo newCulture)
    {
        // CultureInfo overrides Equals by name, so picking the language already in effect does
        // nothing: no storage write, no server call and no reload.
        if (!CultureInfo.CurrentCulture.Equals(newCulture))
        {
            ((IJSInProcessRuntime)JSRuntime).InvokeVoid("blazorCulture.set", newCulture.Name);
            selectedCulture = newCulture;
            // The reload waits for the post to finish, so the server records the new name before
            // the page is requested again. Signed out, this client has no token to send; the
            // reload still follows, and MainLayout then posts the new name without one.
            try
            {
                await Http.PostAsJsonAsync<string>("api/Langage",newCulture.Name);
            }
            catch (AccessTokenNotAvailableException)
            {
            }
            // A forced reload re-runs startup, because changing the culture of a running
            // WebAssembly app does not reload already-rendered text or resources.
            Navigation.NavigateTo(Navigation.Uri, true);
        }
    }

}
