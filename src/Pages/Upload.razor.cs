/*
 * Lets a user pick one CSV or JSON file, checks its type, name and size in the browser, reads it
 * fully into memory and posts it with the cascaded access token to the server. It also lists the
 * user's submitted files and reloads that list every 30 seconds. The render code reads shared
 * fields that the async handlers set: the pending file, the fetched list, the busy flags and three
 * message strings. The list first loads from the timer started in OnInitializedAsync, and a
 * spinner replaces the grid until that load succeeds. A failed list load or a 401 on upload sends
 * the browser to the configured base URL.
 */
#pragma warning disable CA1416 // Validate platform compatibility

using System.Globalization;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using System.Web;
using GARVALIA.InfoNiv.Core.Shared.Dtos;
using GARVALIA.InfoNiv.Core.Shared.Enums;
using GARVALIA.InfoNiv.Core.Shared.Resources;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.QuickGrid;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using MudBlazor;
using Align = Microsoft.AspNetCore.Components.QuickGrid.Align;
using SortDirection = Microsoft.AspNetCore.Components.QuickGrid.SortDirection;
using FichierPropertyColumn = Microsoft.AspNetCore.Components.QuickGrid.PropertyColumn<GARVALIA.InfoNiv.Core.Shared.Dtos.FichierDto, string>;
using FichierDatePropertyColumn = Microsoft.AspNetCore.Components.QuickGrid.PropertyColumn<GARVALIA.InfoNiv.Core.Shared.Dtos.FichierDto, System.DateTime>;
using FichierTemplateColumn = Microsoft.AspNetCore.Components.QuickGrid.TemplateColumn<GARVALIA.InfoNiv.Core.Shared.Dtos.FichierDto>;

namespace GARVALIA.InfoNiv.Client.Pages;

#pragma warning restore CA1416 // Validate platform compatibility

[AllowAnonymous]
[Route("/upload")]
public partial class Upload : ComponentBase, IDisposable
{
    [Inject]
    private IHttpClientFactory _clientFactory { get; set; } = default!;
    [Inject]
    private IConfiguration _configuration { get; set; } = default!;

    [Inject]
    private HttpClient Http { get; set; }

    /// <summary>
    /// Culture used for every number shown, both in the size labels and in the record counts.
    /// </summary>
    private CultureInfo selectedCulture = CultureInfo.DefaultThreadCurrentCulture;
    /// <summary>
    /// Template columns have no Property expression to sort on, so these sort definitions give
    /// QuickGrid the key for the size, status and record-count columns.
    /// </summary>
    private GridSort<FichierDto> sortByTaille = GridSort<FichierDto>.ByAscending(p => p.Taille);
    private GridSort<FichierDto> sortByStatut = GridSort<FichierDto>.ByAscending(p => p.Statut);
    private GridSort<FichierDto> sortByNbEnregistrement = GridSort<FichierDto>.ByAscending(p => p.NbEnregistrement);

    /// <summary>
    /// Upper size limit in bytes. It is shown to the user through DisplayTailleUserFriendly, which
    /// renders it as 200 in the megabyte unit. It also sets the stream read limit, the large-file
    /// warning threshold and the upload timeout.
    /// </summary>
    private long FILE_MAX_SIZE = 209715200;
    /// <summary>
    /// Starts true so the first render shows the spinner. Only a successful MesFichierAsync clears
    /// it, and that is what reveals the grid.
    /// </summary>
    private bool isDownloading = true;

    /// <summary>
    /// Last list returned by the server. BuildRenderTree shows the grid only when this is non-null.
    /// </summary>
    private MesFichiersDto resultat = null;
    /// <summary>
    /// File that has been read and is waiting to be sent. While it is non-null, the upload button
    /// is rendered and the picker shows its name and size. A successful upload or any failed
    /// validation sets it back to null.
    /// </summary>
    private FichierAssureurDto fichier = null;
    /// <summary>
    /// Disables the file picker button while a file is being read or sent.
    /// </summary>
    private bool isLoading = false;
    private bool isUploading = false;
    private bool isRefreshing = false;
    /// <summary>
    /// Created in OnInitializedAsync and disposed in Dispose.
    /// </summary>
    private Timer? timer;

    private const string AttachIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16.5 6v11.5c0 2.21-1.79 4-4 4s-4-1.79-4-4V5c0-1.38 1.12-2.5 2.5-2.5s2.5 1.12 2.5 2.5v10.5c0 .55-.45 1-1 1s-1-.45-1-1V6H10v9.5c0 1.38 1.12 2.5 2.5 2.5s2.5-1.12 2.5-2.5V5c0-2.21-1.79-4-4-4S7 2.79 7 5v12.5c0 3.04 2.46 5.5 5.5 5.5s5.5-2.46 5.5-5.5V6h-1.5z\"/>";
    private const string UploadIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4 9.11 4 6.6 5.64 5.35 8.04 2.34 8.36 0 10.91 0 14c0 3.31 2.69 6 6 6h13c2.76 0 5-2.24 5-5 0-2.64-2.05-4.78-4.65-4.96zM14 13v4h-4v-4H7l5-5 5 5h-3z\"/>";
    private const string RefreshIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 4V1L8 5l4 4V6c3.31 0 6 2.69 6 6 0 1.01-.25 1.97-.7 2.8l1.46 1.46C19.54 15.03 20 13.57 20 12c0-4.42-3.58-8-8-8zm0 14c-3.31 0-6-2.69-6-6 0-1.01.25-1.97.7-2.8L5.24 7.74C4.46 8.97 4 10.43 4 12c0 4.42 3.58 8 8 8v3l4-4-4-4v3z\"/>";

    [Inject]
    private IDialogService DialogService { get; set; }

    /// <summary>
    /// Bound from the jetonID query-string parameter.
    /// </summary>
    [SupplyParameterFromQuery(Name = "jetonID")]
    private string Jeton { get; set; }

    /// <summary>
    /// Supplied by an ancestor component under the name AccessToken. Both API calls send it as the
    /// credential with the InfoNIV scheme.
    /// </summary>
    [CascadingParameter(Name = "AccessToken")]
    protected string AccessToken { get; set; }

    /// <summary>
    /// Each message is shown as an alert while it is non-null. The alert's close icon sets it back
    /// to null. LoadFileAsync and UploadFileAsync clear all three before they start.
    /// </summary>
    private string SuccessMessage { get; set; }
    private string ErrorMessage { get; set; }
    private string WarningMessage { get; set; }

    /// <summary>
    /// Builds the page by hand instead of from markup: title, file picker, optional upload button,
    /// alerts, divider, then either the spinner or the list. The sequence numbers are fixed
    /// literals, so the renderer can match each element with its previous render when it diffs.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "h3");
        builder.AddAttribute(1, "class", "mb-6");
        builder.AddContent(2, L[InfoNivStrings.TeleverserAssureurTitre].Value);
        builder.CloseElement();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "row mb-3");

        builder.OpenComponent<MudText>(5);
        builder.AddComponentParameter(6, "Class", "form-label");
        // The title text is followed by a small outlined chip with a fixed label.
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(titre =>
        {
            titre.AddContent(0, L[InfoNivStrings.ChoisirFichierATeleverser].Value);
            titre.OpenComponent<MudChip<string>>(1);
            titre.AddComponentParameter(2, "Color", Color.Secondary);
            titre.AddComponentParameter(3, "Variant", Variant.Outlined);
            titre.AddComponentParameter(4, "Size", Size.Small);
            titre.AddComponentParameter(5, "ChildContent", (RenderFragment)(chip => chip.AddContent(0, "infoNIV")));
            titre.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "row");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "col-12");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "d-flex justify-content-start align-items-center");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "d-inline-block");

        // MaximumFileCount 1 and the Accept filter only narrow what the browser dialog offers.
        // LoadFileAsync still checks the content type itself.
        builder.OpenComponent<MudFileUpload<IBrowserFile>>(16);
        builder.AddComponentParameter(17, "Accept", ".csv, .json");
        builder.AddComponentParameter(18, "OnFilesChanged", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, LoadFileAsync));
        builder.AddComponentParameter(19, "MaximumFileCount", 1);
        builder.AddComponentParameter(20, "ActivatorContent", (RenderFragment)(bouton =>
        {
            bouton.OpenComponent<MudButton>(0);
            bouton.AddComponentParameter(2, "Variant", Variant.Filled);
            bouton.AddComponentParameter(3, "Color", Color.Primary);
            bouton.AddComponentParameter(4, "StartIcon", AttachIcon);
            bouton.AddComponentParameter(6, "Disabled", isLoading);
            bouton.AddComponentParameter(7, "ChildContent", (RenderFragment)RenderFichierChoisi);
            bouton.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The upload button exists only once a file has been read and accepted. Its sequence
        // numbers are distinct from those used on the other branch, so its presence does not
        // disturb the diff of later elements.
        if (fichier != null)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "row");
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "col");
            builder.OpenComponent<MudButton>(25);
            builder.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, UploadFileAsync));
            builder.AddComponentParameter(27, "Variant", Variant.Filled);
            builder.AddComponentParameter(28, "StartIcon", UploadIcon);
            builder.AddComponentParameter(29, "Color", Color.Primary);
            builder.AddComponentParameter(30, "Disabled", isUploading);
            builder.AddComponentParameter(31, "ChildContent", (RenderFragment)RenderBoutonTeleverser);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.AddMarkupContent(32, "<br>");

        // Each alert gets its own outer sequence number (33, 34, 35). RenderAlert opens a region,
        // so the numbers inside it can restart at zero without colliding.
        if (SuccessMessage != null)
        {
            RenderAlert(builder, 33, Severity.Success, () => { SuccessMessage = null; }, message => message.AddContent(0, SuccessMessage));
        }

        if (WarningMessage != null)
        {
            RenderAlert(builder, 34, Severity.Warning, () => { WarningMessage = null; }, message => message.AddContent(0, WarningMessage));
        }

        if (ErrorMessage != null)
        {
            // The text is HTML-encoded first, and only then are line breaks turned into <br />
            // tags, so the inserted tags are the only markup that renders. For example,
            // "a<b>\r\nc" becomes "a&lt;b&gt;<br />c".
            RenderAlert(builder, 35, Severity.Error, () => { ErrorMessage = null; }, message => message.AddContent(0, new MarkupString(Regex.Replace(HttpUtility.HtmlEncode(ErrorMessage), "\r?\n|\r", "<br />"))));
        }

        builder.AddMarkupContent(36, "<br>");
        builder.OpenComponent<MudDivider>(37);
        builder.CloseComponent();
        builder.AddMarkupContent(38, "<br>");

        // The early return leaves out the whole list section while the first load is still
        // pending.
        if (isDownloading)
        {
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "align", "center");
            builder.OpenElement(41, "p");
            builder.AddContent(42, L[InfoNivStrings.Chargement].Value);
            builder.CloseElement();
            builder.OpenComponent<MudProgressCircular>(43);
            builder.AddComponentParameter(44, "Color", Color.Primary);
            builder.AddComponentParameter(45, "Size", Size.Large);
            builder.AddComponentParameter(46, "Indeterminate", true);
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        if (!isDownloading && resultat != null)
        {
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "row");
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "col-auto");
            builder.AddAttribute(51, "style", "align-self:center");
            builder.OpenElement(52, "h5");
            builder.AddContent(53, L[InfoNivStrings.MesFichiers].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "col text-end");
            builder.OpenComponent<MudIconButton>(56);
            // The refresh icon calls the same loader as the timer. isRefreshing disables it while
            // a load is in progress.
            builder.AddComponentParameter(57, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, MesFichierAsync));
            builder.AddComponentParameter(58, "Icon", RefreshIcon);
            builder.AddComponentParameter(59, "Color", Color.Primary);
            builder.AddComponentParameter(60, "Disabled", isRefreshing);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(61, "<br>");

            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "grid");
            builder.AddAttribute(64, "tabindex", "-1");
            builder.OpenComponent<QuickGrid<FichierDto>>(65);
            // The list is wrapped as IQueryable so QuickGrid can sort it. With Virtualize on, only
            // the rows in view are rendered.
            builder.AddComponentParameter(66, "Items", resultat.Fichiers.AsQueryable());
            builder.AddComponentParameter(67, "Virtualize", true);
            builder.AddComponentParameter(68, "ChildContent", (RenderFragment)RenderColonnes);
            builder.CloseComponent();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Shows the chosen file's name and its size as number plus unit once a file is loaded, or a
    /// prompt naming the accepted extensions otherwise. Each branch uses its own sequence numbers.
    /// </summary>
    private void RenderFichierChoisi(RenderTreeBuilder builder)
    {
        if (fichier != null)
        {
            builder.OpenComponent<MudText>(0);
            builder.AddComponentParameter(1, "Class", "ms-2");
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(texte =>
            {
                texte.AddContent(0, fichier.Nom);
                texte.AddMarkupContent(1, " ");
                texte.OpenComponent<MudChip<string>>(2);
                texte.AddComponentParameter(3, "Variant", Variant.Text);
                texte.AddComponentParameter(4, "Color", Color.Secondary);
                texte.AddComponentParameter(5, "ChildContent", (RenderFragment)(chip =>
                {
                    chip.OpenElement(0, "strong");
                    // The size is computed twice, once for the number and once for the unit. Both
                    // calls give the same pair for the same value.
                    chip.AddContent(1, DisplayTailleUserFriendly(fichier.Taille).Item1);
                    chip.AddMarkupContent(2, " ");
                    chip.AddContent(3, DisplayTailleUserFriendly(fichier.Taille).Item2);
                    chip.CloseElement();
                }));
                texte.CloseComponent();
            }));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudText>(4);
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(texte =>
        {
            texte.AddContent(0, L[InfoNivStrings.ChoisirUnFichier].Value);
            texte.AddContent(1, "... (.csv, .json)");
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// While isUploading is true, the button shows a small spinner and an in-progress label instead
    /// of the plain upload label.
    /// </summary>
    private void RenderBoutonTeleverser(RenderTreeBuilder builder)
    {
        if (isUploading)
        {
            builder.OpenComponent<MudProgressCircular>(0);
            builder.AddComponentParameter(1, "Class", "ms-n1");
            builder.AddComponentParameter(2, "Size", Size.Small);
            builder.AddComponentParameter(3, "Indeterminate", true);
            builder.CloseComponent();
            builder.OpenComponent<MudText>(4);
            builder.AddComponentParameter(5, "Class", "ms-2");
            builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(texte =>
            {
                texte.AddContent(0, L[InfoNivStrings.TeleversementEnCours].Value);
                texte.AddContent(1, "...");
            }));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudText>(7);
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(texte => texte.AddContent(0, L[InfoNivStrings.Televerser].Value)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps a closable MudAlert in a region that opens at the caller's sequence number. The fermer
    /// action runs when the close icon is clicked, and the EventCallback created with this
    /// component then rerenders the page, which removes the alert once its message is null.
    /// </summary>
    private void RenderAlert(RenderTreeBuilder builder, int sequence, Severity severity, Action fermer, RenderFragment contenu)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "col");
        builder.OpenComponent<MudAlert>(4);
        builder.AddComponentParameter(5, "Severity", severity);
        builder.AddComponentParameter(6, "ShowCloseIcon", true);
        builder.AddComponentParameter(7, "CloseIconClicked", EventCallback.Factory.Create<MudAlert>(this, fermer));
        builder.AddComponentParameter(8, "ChildContent", contenu);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Adds the grid columns in display order. The uploader column appears only when the server
    /// sets AfficherUploader. Because that column keeps its own sequence numbers 5 to 9, adding or
    /// removing it leaves the identity of the later columns unchanged.
    /// </summary>
    private void RenderColonnes(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FichierPropertyColumn>(0);
        builder.AddComponentParameter(1, "Title", L[InfoNivStrings.NomFichier].Value);
        builder.AddComponentParameter(2, "Property", (Expression<Func<FichierDto, string>>)(p => p.Nom));
        builder.AddComponentParameter(3, "Sortable", true);
        builder.AddComponentParameter(4, "Align", Align.Start);
        builder.CloseComponent();

        if (resultat.AfficherUploader)
        {
            builder.OpenComponent<FichierPropertyColumn>(5);
            builder.AddComponentParameter(6, "Title", L[InfoNivStrings.TeleversePar].Value);
            builder.AddComponentParameter(7, "Property", (Expression<Func<FichierDto, string>>)(p => p.CodeUtilisateur));
            builder.AddComponentParameter(8, "Sortable", true);
            builder.AddComponentParameter(9, "Align", Align.Start);
            builder.CloseComponent();
        }

        builder.OpenComponent<FichierPropertyColumn>(10);
        builder.AddComponentParameter(11, "Title", "Format");
        builder.AddComponentParameter(12, "Property", (Expression<Func<FichierDto, string>>)(p => p.Type));
        builder.AddComponentParameter(13, "Sortable", true);
        builder.AddComponentParameter(14, "Align", Align.Start);
        builder.CloseComponent();

        builder.OpenComponent<FichierTemplateColumn>(15);
        builder.AddComponentParameter(16, "Title", L[InfoNivStrings.Taille].Value);
        builder.AddComponentParameter(17, "SortBy", sortByTaille);
        builder.AddComponentParameter(18, "Align", Align.End);
        // A RenderFragment<FichierDto> is called once per row, and context is that row's file.
        builder.AddComponentParameter(19, "ChildContent", (RenderFragment<FichierDto>)(context => cellule =>
        {
            cellule.AddContent(0, DisplayTailleUserFriendly(context.Taille).Item1);
            cellule.AddContent(1, " ");
            cellule.OpenElement(2, "strong");
            cellule.AddContent(3, DisplayTailleUserFriendly(context.Taille).Item2);
            cellule.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<FichierTemplateColumn>(20);
        builder.AddComponentParameter(21, "Title", L[InfoNivStrings.NbEnregistrement].Value);
        builder.AddComponentParameter(22, "SortBy", sortByNbEnregistrement);
        builder.AddComponentParameter(23, "Align", Align.End);
        builder.AddComponentParameter(24, "ChildContent", (RenderFragment<FichierDto>)(context => cellule =>
        {
            // Record counts are grouped without decimals in selectedCulture. For example, 1234567
            // becomes 1,234,567 in an English culture.
            cellule.AddContent(0, string.Format(selectedCulture, "{0:n0}", context.NbEnregistrement));
        }));
        builder.CloseComponent();

        // This column is the default sort, descending, so the most recent submissions come first.
        // The format writes a literal h between hours and minutes.
        builder.OpenComponent<FichierDatePropertyColumn>(25);
        builder.AddComponentParameter(26, "Title", L[InfoNivStrings.DateSoumission].Value);
        builder.AddComponentParameter(27, "IsDefaultSortColumn", true);
        builder.AddComponentParameter(28, "InitialSortDirection", SortDirection.Descending);
        builder.AddComponentParameter(29, "Property", (Expression<Func<FichierDto, DateTime>>)(p => p.DateSoumission));
        builder.AddComponentParameter(30, "Format", "yyyy-MM-dd HH'h'mm");
        builder.AddComponentParameter(31, "Sortable", true);
        builder.AddComponentParameter(32, "Align", Align.Center);
        builder.CloseComponent();

        builder.OpenComponent<FichierTemplateColumn>(33);
        builder.AddComponentParameter(34, "Title", L[InfoNivStrings.Statut].Value);
        builder.AddComponentParameter(35, "SortBy", sortByStatut);
        builder.AddComponentParameter(36, "Align", Align.Start);
        builder.AddComponentParameter(37, "ChildContent", (RenderFragment<FichierDto>)(context => cellule => RenderStatut(cellule, context.Statut)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Maps each known status to a coloured chip with a localized label. Each case passes a
    /// different region sequence so the chips stay distinct when a row's status changes. Any other
    /// enum value is written through its ToString form, so an unlisted numeric value shows as a
    /// number.
    /// </summary>
    private void RenderStatut(RenderTreeBuilder builder, Statut statut)
    {
        switch (statut)
        {
            case Statut.EnAttente:
                RenderStatutChip(builder, 0, Color.Surface, L[InfoNivStrings.EnAttente].Value);
                return;
            case Statut.EnTraitement:
                RenderStatutChip(builder, 1, Color.Secondary, L[InfoNivStrings.EnTraitement].Value);
                return;
            case Statut.Traite:
                RenderStatutChip(builder, 2, Color.Success, L[InfoNivStrings.Traite].Value);
                return;
            case Statut.Erreur:
                RenderStatutChip(builder, 3, Color.Error, L[InfoNivStrings.Erreur].Value);
                return;
            default:
                builder.AddContent(4, statut);
                return;
        }
    }

    private void RenderStatutChip(RenderTreeBuilder builder, int sequence, Color couleur, string libelle)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudChip<string>>(0);
        builder.AddComponentParameter(1, "Size", Size.Small);
        builder.AddComponentParameter(2, "Variant", Variant.Text);
        builder.AddComponentParameter(3, "Color", couleur);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(chip => chip.AddContent(0, libelle)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The first timer tick fires at once (due time 0) and then every 30000 ms, so this tick also
    /// performs the initial list load.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();

        // Start the timer. Dispose stops it when the page is left.
        timer = new Timer(_ =>
        {
            // Timer callbacks run on a thread-pool thread. InvokeAsync moves the work onto the
            // renderer's context. StateHasChanged is needed because a timer tick, unlike a UI
            // event callback, does not trigger a render on its own.
            InvokeAsync(async () =>
            {
                await MesFichierAsync();
                StateHasChanged();
            });
        }, null, 0, 30000);
    }

    /// <summary>
    /// Stops further ticks. A tick already handed to InvokeAsync can still complete after this.
    /// </summary>
    public void Dispose()
    {
        timer?.Dispose();
    }

    /// <summary>
    /// Checks the file in this order: missing, content type, name, size above the limit, empty. The
    /// first failing check sets ErrorMessage, clears fichier and stops. A file larger than a
    /// quarter of the limit (52428800 bytes) is still accepted, but with a warning. Only a file
    /// that passes every check is read and stored in fichier.
    /// </summary>
    private async Task LoadFileAsync(InputFileChangeEventArgs e)
    {
        isLoading = true;
        SuccessMessage = null;
        ErrorMessage = null;
        WarningMessage = null;
        IBrowserFile file = e.File;

        if (file == null)
        {
            fichier = null;
            isLoading = false;
            return;
        }

        // The comparison is exact and ordinal, so only the two MIME types reported by the browser
        // pass, whatever the file extension.
        if (!file.ContentType.Equals("text/csv") && !file.ContentType.Equals("application/json"))
        {
            ErrorMessage = L[InfoNivStrings.ErreurFormatPasSupporte];
            fichier = null;
            isLoading = false;
            return;
        }

        // The test is case-sensitive, so a name with "niv" in lower case is rejected.
        if (!file.Name.Contains("NIV"))
        {
            ErrorMessage = L[InfoNivStrings.ErreurNomFichierNIVInvalide];
            fichier = null;
            isLoading = false;
            return;
        }

        if (file.Size > FILE_MAX_SIZE)
        {
            ErrorMessage = L[InfoNivStrings.ErreurFichierTailleMaxInvalide] + " " + DisplayTailleUserFriendly(FILE_MAX_SIZE).Item1 + " " + DisplayTailleUserFriendly(FILE_MAX_SIZE).Item2;
            fichier = null;
            isLoading = false;
            return;
        }
        if (file.Size == 0)
        {
            ErrorMessage = L[InfoNivStrings.ErreurFichierVide];
            fichier = null;
            isLoading = false;
            return;
        }

        if (file.Size > (FILE_MAX_SIZE / 4))
        {
            WarningMessage = L[InfoNivStrings.WarningFichierVolumineux];
        }

        try
        {
            // The buffer is sized from the reported file size. The loop is needed because
            // ReadAsync may return fewer bytes than requested. It ends when the buffer is full or
            // when the stream reports end of data by returning 0.
            var buffer = new byte[file.Size];
            // OpenReadStream throws if the file exceeds the allowed size. Any such failure is
            // caught below and reported with the file name.
            await using var stream = file.OpenReadStream(FILE_MAX_SIZE);
            var totalLu = 0;
            while (totalLu < buffer.Length)
            {
                var lu = await stream.ReadAsync(buffer.AsMemory(totalLu));
                if (lu == 0)
                    break;
                totalLu += lu;
            }
            fichier = new FichierAssureurDto { FichierBytes = buffer, Nom = file.Name, Taille = file.Size, ContentType = file.ContentType };
        }
        catch (Exception ex)
        {
            ErrorMessage = $"{L[InfoNivStrings.NomFichier]} : {file.Name} {L[InfoNivStrings.Erreur]}: {ex.Message}";
            isLoading = false;
        }

        isLoading = false;
    }

    /// <summary>
    /// Sends fichier as JSON. System.Text.Json encodes its byte array as base64. On success it
    /// clears the pending file, so the upload button disappears, and reloads the list. On failure,
    /// the server's message goes either into ErrorMessage or, for a 401, into a modal dialog
    /// followed by a full-page navigation away.
    /// </summary>
    private async Task UploadFileAsync()
    {

        try
        {
            using var client = _clientFactory.CreateClient("ServerAPI.NoAuthenticationClient");
            // The timeout scales with the size limit: 209715200 / 100 = 2097152 ms, about 35
            // minutes.
            client.Timeout = TimeSpan.FromMilliseconds(FILE_MAX_SIZE / 100);

            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("InfoNIV", AccessToken);

            // The busy flags disable both the picker and the upload button until the request ends.
            // Both paths, the normal one and the catch, set them back to false.
            isUploading = true;
            isLoading = true;
            SuccessMessage = null;
            ErrorMessage = null;
            WarningMessage = null;

            var response = await client.PostAsJsonAsync("/api/FichierAssureur/Upload", fichier);

            if (response.IsSuccessStatusCode)
            {
                SuccessMessage = $"{L[InfoNivStrings.FichierSoumisSucces]}!";
                fichier = null;
                await MesFichierAsync();
            }
            else
            {
                // The error body is read as a single JSON string. If it is not one, the
                // deserializer throws and the catch below shows that exception's message instead.
                var problemDetails = await response.Content.ReadFromJsonAsync<string>();
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    await DialogService.ShowMessageBox($"{L[InfoNivStrings.Erreur]}!", new MarkupString(problemDetails ?? ""), "OK", options: new DialogOptions { CloseOnEscapeKey = true, BackdropClick = false });
                    // forceLoad makes the browser do a full page load of the configured base URL
                    // instead of routing inside the app.
                    Navigation.NavigateTo($"{_configuration["InfoZoneBaseUrl"]}", forceLoad: true);
                }
                else
                {
                    ErrorMessage = problemDetails;
                }
            }

            isUploading = false;
            isLoading = false;

        }
        catch (System.Exception ex)
        {
            ErrorMessage = ex.Message;
            isUploading = false;
            isLoading = false;
        }
    }

    /// <summary>
    /// Shared by the timer, the refresh button and a successful upload. A successful response
    /// replaces resultat and clears both isDownloading and isRefreshing. Any other status navigates
    /// away with a full page load.
    /// </summary>
    private async Task MesFichierAsync()
    {
        isRefreshing = true;

        try
        {
            using var client = _clientFactory.CreateClient("ServerAPI.NoAuthenticationClient");
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("InfoNIV", AccessToken);

            var response = await client.GetAsync("/api/FichierAssureur/MesFichiers");

            if (response.IsSuccessStatusCode)
            {
                resultat = await response.Content.ReadFromJsonAsync<MesFichiersDto>();
                isDownloading = false;
                isRefreshing = false;
            }
            else
            {
                Navigation.NavigateTo($"{_configuration["InfoZoneBaseUrl"]}", forceLoad: true);
            }
        }
        catch (Exception ex)
        {
            // Network failures and the timeout end here, as in UploadFileAsync. The flag is reset
            // so the refresh button becomes usable again, and the next tick tries once more.
            ErrorMessage = ex.Message;
            isRefreshing = false;
        }
    }

    /// <summary>
    /// Returns the size as a pair: the number formatted with at most one decimal in
    /// selectedCulture, and the localized unit. It picks the largest power of 1024 not above the
    /// size. A long tops out near 8 × 1024^6, so the unit index never goes past 6.
    /// </summary>
    private Tuple<string, string> DisplayTailleUserFriendly(long tailleEnOctets)
    {
        var sizeSuffixes = new[] { L[InfoNivStrings.Octets], L[InfoNivStrings.KiloOctets], L[InfoNivStrings.Megaoctet], L[InfoNivStrings.Gigaoctet], L[InfoNivStrings.Teraoctet], L[InfoNivStrings.Petaoctet], L[InfoNivStrings.Exaoctet], L[InfoNivStrings.Zettaoctet], L[InfoNivStrings.Yottaoctet] };

        // Zero is handled first because the logarithm of 0 is negative infinity.
        if (tailleEnOctets == 0)
            return Tuple.Create<string, string>(string.Format(selectedCulture, "{0:0.#}", 0), sizeSuffixes[0]);

        // For 500 bytes, the logarithm is about 0.9, so n is 0 and the unit is bytes. For
        // 209715200, it is about 2.76, so n is 2, and dividing by 1L << 20 gives 200.
        var n = Convert.ToInt32(Math.Floor(Math.Log(tailleEnOctets, 1024)));

        var resultat = (decimal)tailleEnOctets / (1L << (n * 10));

        // This keeps four-digit values from appearing. For 1040000 bytes, n is 1 and 1015.6 rounds
        // to 1016, so the code moves up one unit: 1015.6 / 1024 is about 0.99, which the format
        // shows as 1 in the megabyte unit.
        if (Math.Round(resultat) >= 1000)
        {
            n += 1;
            resultat /= 1024;
        }

        return Tuple.Create<string, string>(string.Format(selectedCulture, "{0:0.#}", resultat), sizeSuffixes[n]);
    }
}
