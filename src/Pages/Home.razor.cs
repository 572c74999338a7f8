/*
 * Renders the signed-in start page: a form where the user types one or more NIV values, a submit
 * that posts them to the vehicle search API, and a grid of the VehiculeDto rows that come back.
 * BuildRenderTree builds the markup by hand and reads the shared fields isLoading, model and
 * infoNivs on every render. SubmitValidForm runs only after DataAnnotations validation passes. It
 * sets isLoading so the buttons lock and a spinner replaces the results, then stores the response
 * list, or clears it on error. ClearForm resets both the input and the results.
 */
using GARVALIA.InfoNiv.Core.Shared.Dtos;
using GARVALIA.InfoNiv.Core.Shared.Resources;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.QuickGrid;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.Extensions.Localization;
using MudBlazor;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Net.Http.Json;
using GridAlign = Microsoft.AspNetCore.Components.QuickGrid.Align;
using NivPropertyColumn = Microsoft.AspNetCore.Components.QuickGrid.PropertyColumn<GARVALIA.InfoNiv.Core.Shared.Dtos.VehiculeDto, string>;
using NivTemplateColumn = Microsoft.AspNetCore.Components.QuickGrid.TemplateColumn<GARVALIA.InfoNiv.Core.Shared.Dtos.VehiculeDto>;

namespace GARVALIA.InfoNiv.Client.Pages;

[Authorize]
[Route("/")]
public partial class Home : ComponentBase
{
    /// <summary>
    /// SVG inner markup passed as the submit button's EndIcon; MudBlazor icon parameters take icons
    /// as markup strings like this.
    /// </summary>
    private const string SearchIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";

    /// <summary>
    /// Template columns can sort only through a GridSort, so each date column gets one here.
    /// Keeping them in fields hands the grid the same instance on every render. Ascending is the
    /// first direction applied when a header is clicked.
    /// </summary>
    private GridSort<VehiculeDto> sortByDateMiseAJour = GridSort<VehiculeDto>.ByAscending(p => p.DateMiseAJour);
    private GridSort<VehiculeDto> sortByDateExpiration = GridSort<VehiculeDto>.ByAscending(p => p.DateExpiration);
    private GridSort<VehiculeDto> sortByDateEntreeVigueur = GridSort<VehiculeDto>.ByAscending(p => p.DateEntreeVigueur);

    /// <summary>
    /// Bound to both the EditForm and the text field; ClearForm replaces the instance rather than
    /// emptying it.
    /// </summary>
    private NivInputForm model = new();

    [Inject]
    private HttpClient Http { get; set; } = null!;

    [Inject]
    private ISnackbar Snackbar { get; set; } = null!;

    /// <summary>
    /// True from the start of a search until the response is read or fails. While it is set, both
    /// buttons are disabled, the submit button shows a spinner and the results grid is hidden.
    /// </summary>
    private bool isLoading = false;
    /// <summary>
    /// Null means no results are shown: no search has run, or it was cleared, failed, or the body
    /// was JSON null. An empty list still renders the heading and an empty grid.
    /// </summary>
    private List<VehiculeDto>? infoNivs;

    /// <summary>
    /// Every frame carries a hard-coded sequence number that the renderer uses to match frames
    /// between renders, so when editing, a number must stay with the same frame.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "infoNIV")));
        builder.CloseComponent();

        builder.OpenElement(3, "h3");
        builder.AddContent(4, L[InfoNivStrings.RechercheDesAssureurs].Value);
        builder.CloseElement();
        builder.AddMarkupContent(5, "<br>");

        builder.OpenComponent<EditForm>(6);
        builder.AddComponentParameter(7, "Model", model);
        // OnValidSubmit fires only after validation passes, so SubmitValidForm never receives an
        // empty or blank Nivs.
        builder.AddComponentParameter(8, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SubmitValidForm));
        // MudBlazor 7 marks the required field "required" for the browser, whose own check would stop
        // the submit before the [Required] message can show.
        builder.AddAttribute(108, "novalidate", true);
        // The form content ignores the EditContext it is given and works on the model field
        // directly.
        builder.AddAttribute(9, "ChildContent", (RenderFragment<EditContext>)(context => form =>
        {
            // Reads the [Required] attribute on NivInputForm, so a blank entry blocks the submit
            // and shows its message.
            form.OpenComponent<DataAnnotationsValidator>(10);
            form.CloseComponent();

            form.OpenElement(11, "div");
            form.AddAttribute(12, "class", "row g-1");

            form.OpenElement(13, "div");
            form.AddAttribute(14, "class", "col-lg-6 col-sm-12");
            form.OpenComponent<MudTextField<string>>(15);
            form.AddComponentParameter(16, "Label", L[InfoNivStrings.NIV].Value + "(s)");
            form.AddComponentParameter(17, "Variant", Variant.Outlined);
            // For ties the field to model.Nivs, so validation messages for that property appear
            // under it.
            form.AddComponentParameter(18, "For", (System.Linq.Expressions.Expression<Func<string>>)(() => model.Nivs));
            form.AddComponentParameter(19, "Lines", 5);
            form.AddComponentParameter(20, "Required", true);
            // Value plus ValueChanged form a manual two-way binding: each edit writes straight
            // into the current model instance.
            form.AddComponentParameter(21, "Value", model.Nivs);
            form.AddComponentParameter(22, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => model.Nivs = value));
            form.CloseComponent();
            form.CloseElement();

            form.OpenElement(23, "div");
            form.AddAttribute(24, "class", "col-auto mt-3 mx-lg-2");

            form.OpenComponent<MudButton>(25);
            form.AddComponentParameter(26, "ButtonType", ButtonType.Submit);
            form.AddComponentParameter(27, "Variant", Variant.Filled);
            form.AddComponentParameter(28, "EndIcon", SearchIcon);
            form.AddComponentParameter(29, "Color", Color.Primary);
            // Disabling during a search stops a second request from starting while the first is
            // still in flight.
            form.AddComponentParameter(30, "Disabled", isLoading);
            form.AddAttribute(31, "ChildContent", (RenderFragment)(button =>
            {
                // While a search runs, the label is swapped for a small spinner followed by the
                // in-progress text.
                if (isLoading)
                {
                    button.OpenComponent<MudProgressCircular>(32);
                    button.AddComponentParameter(33, "Class", "ms-n1");
                    button.AddComponentParameter(34, "Size", Size.Small);
                    button.AddComponentParameter(35, "Indeterminate", true);
                    button.CloseComponent();

                    button.OpenComponent<MudText>(36);
                    button.AddComponentParameter(37, "Class", "ms-2");
                    button.AddAttribute(38, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(39, L[InfoNivStrings.Recherche].Value);
                        text.AddContent(40, "...");
                    }));
                    button.CloseComponent();
                }
                else
                {
                    button.OpenComponent<MudText>(41);
                    button.AddAttribute(42, "ChildContent", (RenderFragment)(text => text.AddContent(43, L[InfoNivStrings.Rechercher].Value)));
                    button.CloseComponent();
                }
            }));
            form.CloseComponent();

            form.OpenComponent<MudButton>(44);
            form.AddComponentParameter(45, "Class", "mx-lg-1");
            // This button is not a submit button, so clicking it runs ClearForm without any
            // validation.
            form.AddComponentParameter(46, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearForm));
            form.AddComponentParameter(47, "Variant", Variant.Filled);
            form.AddComponentParameter(48, "Color", Color.Primary);
            form.AddComponentParameter(49, "Disabled", isLoading);
            form.AddAttribute(50, "ChildContent", (RenderFragment)(button =>
            {
                button.OpenComponent<MudText>(51);
                button.AddAttribute(52, "ChildContent", (RenderFragment)(text => text.AddContent(53, L[InfoNivStrings.NouvelleRecherche].Value)));
                button.CloseComponent();
            }));
            form.CloseComponent();

            form.CloseElement();
            form.CloseElement();
        }));
        builder.CloseComponent();

        builder.AddMarkupContent(54, "<br>");

        // Loading and results are exclusive: while a search runs, the old grid is hidden even if
        // infoNivs still holds earlier results.
        if (isLoading)
        {
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "align", "center");
            builder.OpenElement(57, "p");
            builder.AddContent(58, L[InfoNivStrings.RechercheEnCours].Value);
            builder.CloseElement();
            builder.OpenComponent<MudProgressCircular>(59);
            builder.AddComponentParameter(60, "Color", Color.Primary);
            builder.AddComponentParameter(61, "Size", Size.Large);
            builder.AddComponentParameter(62, "Indeterminate", true);
            builder.CloseComponent();
            builder.CloseElement();
        }

        if (!isLoading && infoNivs != null)
        {
            builder.OpenElement(63, "h5");
            builder.AddContent(64, L[InfoNivStrings.Resultats].Value);
            builder.CloseElement();

            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "grid");
            builder.AddAttribute(67, "tabindex", "-1");

            builder.OpenComponent<QuickGrid<VehiculeDto>>(68);
            // Items takes an IQueryable, hence the wrapping. Virtualize renders only the rows in
            // view, which keeps long result lists cheap.
            builder.AddComponentParameter(69, "Items", infoNivs.AsQueryable());
            builder.AddComponentParameter(70, "Virtualize", true);
            builder.AddAttribute(71, "ChildContent", (RenderFragment)(grid =>
            {
                // Text columns sort on their own property once Sortable is set; the date columns
                // below need the GridSort fields instead.
                grid.OpenComponent<NivPropertyColumn>(72);
                grid.AddComponentParameter(73, "Title", L[InfoNivStrings.NIV].Value);
                grid.AddComponentParameter(74, "Property", (System.Linq.Expressions.Expression<Func<VehiculeDto, string>>)(p => p.Niv));
                grid.AddComponentParameter(75, "Sortable", true);
                grid.AddComponentParameter(76, "Align", GridAlign.Start);
                grid.CloseComponent();

                grid.OpenComponent<NivPropertyColumn>(77);
                grid.AddComponentParameter(78, "Title", L[InfoNivStrings.Assureur].Value);
                grid.AddComponentParameter(79, "Property", (System.Linq.Expressions.Expression<Func<VehiculeDto, string>>)(p => p.NomAssureur));
                grid.AddComponentParameter(80, "Sortable", true);
                grid.AddComponentParameter(81, "Align", GridAlign.Start);
                grid.CloseComponent();

                grid.OpenComponent<NivPropertyColumn>(82);
                grid.AddComponentParameter(83, "Title", L[InfoNivStrings.NumeroPolice].Value);
                grid.AddComponentParameter(84, "Property", (System.Linq.Expressions.Expression<Func<VehiculeDto, string>>)(p => p.NumeroPolice));
                grid.AddComponentParameter(85, "Sortable", true);
                grid.AddComponentParameter(86, "Align", GridAlign.Center);
                grid.CloseComponent();

                grid.OpenComponent<NivTemplateColumn>(87);
                grid.AddComponentParameter(88, "Title", L[InfoNivStrings.DateEntreeVigueur].Value);
                grid.AddComponentParameter(89, "SortBy", sortByDateEntreeVigueur);
                grid.AddComponentParameter(90, "Align", GridAlign.Center);
                grid.AddComponentParameter(91, "ChildContent", (RenderFragment<VehiculeDto>)(vehicule => cell =>
                {
                    // DateTime.MinValue, the default for DateTime, marks a missing date and shows
                    // as an italic dash. Any other value prints as year-month-day with quoted
                    // literal hyphens under the invariant culture, so the text reads the same
                    // whatever the user's culture.
                    if (vehicule.DateEntreeVigueur > DateTime.MinValue)
                    {
                        cell.AddContent(92, vehicule.DateEntreeVigueur.ToString("yyyy'-'MM'-'dd", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        cell.AddMarkupContent(93, "<i>-</i>");
                    }
                }));
                grid.CloseComponent();

                grid.OpenComponent<NivTemplateColumn>(94);
                grid.AddComponentParameter(95, "Title", L[InfoNivStrings.DateFinAssurance].Value);
                grid.AddComponentParameter(96, "SortBy", sortByDateExpiration);
                grid.AddComponentParameter(97, "Align", GridAlign.Center);
                grid.AddComponentParameter(98, "ChildContent", (RenderFragment<VehiculeDto>)(vehicule => cell =>
                {
                    // Same rule as the start-date column: MinValue shows a dash, any other value
                    // shows year-month-day.
                    if (vehicule.DateExpiration > DateTime.MinValue)
                    {
                        cell.AddContent(99, vehicule.DateExpiration.ToString("yyyy'-'MM'-'dd", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        cell.AddMarkupContent(100, "<i>-</i>");
                    }
                }));
                grid.CloseComponent();

                grid.OpenComponent<NivTemplateColumn>(101);
                grid.AddComponentParameter(102, "Title", L[InfoNivStrings.DateMiseAJour].Value);
                grid.AddComponentParameter(103, "SortBy", sortByDateMiseAJour);
                grid.AddComponentParameter(104, "Align", GridAlign.Center);
                grid.AddComponentParameter(105, "ChildContent", (RenderFragment<VehiculeDto>)(vehicule => cell =>
                {
                    // Same rule again for the last-update date.
                    if (vehicule.DateMiseAJour > DateTime.MinValue)
                    {
                        cell.AddContent(106, vehicule.DateMiseAJour.ToString("yyyy'-'MM'-'dd", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        cell.AddMarkupContent(107, "<i>-</i>");
                    }
                }));
                grid.CloseComponent();
            }));
            builder.CloseComponent();

            builder.CloseElement();
        }
    }

    /// <summary>
    /// Called by the EditForm after validation. Because the callback is bound to this component,
    /// Blazor re-renders once the first await yields, which shows the spinner, and again when the
    /// task ends.
    /// </summary>
    private async Task SubmitValidForm(EditContext context)
    {
        try
        {
            isLoading = true;
            // Nivs is posted as a single JSON string exactly as typed, line breaks included.
            var response = await Http.PostAsJsonAsync("api/Vehicule/RechercherParNivs", model.Nivs);
            // Turns any non-success status into an HttpRequestException, which the general catch
            // below handles.
            response.EnsureSuccessStatusCode();
            infoNivs = await response.Content.ReadFromJsonAsync<List<VehiculeDto>>();
            isLoading = false;
        }
        catch (AccessTokenNotAvailableException exception)
        {
            // Sends the browser into the sign-in flow when no access token can be obtained for the
            // request.
            exception.Redirect();
        }
        catch (Exception exception)
        {
            // A failed request or an error status ends the search: the buttons work again, no
            // earlier results stay on screen, and the reason shows in a snackbar.
            infoNivs = null;
            isLoading = false;
            // The snackbar text joins the Erreur string with the exception's own message.
            Snackbar.Add($"{L[InfoNivStrings.Erreur]}: {exception.Message}", Severity.Error);
        }
    }

    private void ClearForm()
    {
        // A new model instance makes EditForm build a fresh EditContext, which drops any
        // validation messages and empties the text field.
        model = new();
        infoNivs = null;
    }

    public class NivInputForm
    {
        /// <summary>
        /// With AllowEmptyStrings left false, RequiredAttribute rejects null, empty and
        /// whitespace-only strings. The message text comes from the InfoNivStrings resource.
        /// </summary>
        [Required(ErrorMessageResourceType = typeof(InfoNivStrings),ErrorMessageResourceName = nameof(InfoNivStrings.ErreurNIVObligatoire))]
        public string Nivs { get; set; } = string.Empty;
    }
}
