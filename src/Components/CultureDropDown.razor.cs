/*
 * Renders a compact language picker offering French (Canada) and English (US). When a new culture
 * is chosen, it stores the choice through a browser script, posts the culture name to the server
 * and reloads the page. BuildRenderTree passes the select the current value, the label function
 * and ApplySelectedCultureAsync as its change callback, and builds one option per entry of
 * supportedCultures. The field selectedCulture is the state shared by rendering and that callback.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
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
    /// Starts from the process-wide default thread culture, which is null when no default has been
    /// set.
    /// </summary>
    private CultureInfo selectedCulture = CultureInfo.DefaultThreadCurrentCulture;

    /// <summary>
    /// Labels by CompareInfo.Name, so fr-CA shows as "Français"; any culture outside the two mapped
    /// names gets an empty label.
    /// </summary>
    private Func<CultureInfo, string> cultureConverter =
        c => c.CompareInfo.Name switch
        {
            "en-US" => "English",
            "fr-CA" => "Français",
            _ => ""
        };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<style>\r\n    .dropdown-culture .mud-input {\r\n        margin-top: 0px !important;\r\n    }\r\n\r\n    .dropdown-culture .mud-select-input {\r\n        font-weight: bold;\r\n        color: var(--garvalia-orange);\r\n    }\r\n</style>\r\n\r\n");
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "style", "width:8rem");
        builder.OpenComponent<MudBlazor.MudSelect<CultureInfo>>(3);
        builder.AddComponentParameter(4, "Class", "dropdown-culture px-4");
        builder.AddComponentParameter(5, "ToStringFunc", cultureConverter);
        builder.AddComponentParameter(6, "Placeholder", "Lang");
        builder.AddComponentParameter(7, "Value", selectedCulture);
        builder.AddComponentParameter(8, "AnchorOrigin", MudBlazor.Origin.BottomCenter);
        // The select calls ApplySelectedCultureAsync with the chosen CultureInfo whenever its
        // value changes.
        builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<CultureInfo>(this, ApplySelectedCultureAsync));
        builder.AddComponentParameter(10, "AdornmentColor", MudBlazor.Color.Tertiary);
        builder.AddComponentParameter(11, "Variant", MudBlazor.Variant.Text);
        builder.AddComponentParameter(12, "Dense", true);
        builder.AddComponentParameter(13, "Margin", MudBlazor.Margin.Dense);
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(items =>
        {
            // Each supported culture becomes one item, and the loop reuses sequence numbers 15 and
            // 16 for every item.
            foreach (var culture in supportedCultures)
            {
                items.OpenComponent<MudBlazor.MudSelectItem<CultureInfo>>(15);
                items.AddComponentParameter(16, "Value", culture);
                items.CloseComponent();
            }

        }
        ));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private async Task ApplySelectedCultureAsync(CultureInfo newCulture)
    {
        // Compares against CurrentCulture, not selectedCulture, so choosing the culture already in
        // effect makes no script call, post or reload.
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
            // forceLoad true reloads the current address in the browser instead of navigating
            // inside the app, so the app starts again.
            Navigation.NavigateTo(Navigation.Uri, true);
        }
    }

}
