/*
 * Tests the upload page by rendering it with bUnit and answering its HTTP calls from fields that
 * each test can change. The handler set in the constructor serves the file list from mesFichiers
 * with status statutListe and answers any other call with reponseEnvoi. RenderUpload waits for the
 * first list fetch before a test acts. Choisir then feeds a stub browser file through the
 * InputFile change event. Assertions read alerts, table cells, the recorded requests and
 * navigation.
 */
using System.Net;
using System.Text;
using Bunit;
using GARVALIA.InfoNiv.Client.Pages;
using GARVALIA.InfoNiv.Core.Shared.Dtos;
using GARVALIA.InfoNiv.Core.Shared.Enums;
using Microsoft.AspNetCore.Components.Forms;
using MudBlazor;

namespace GARVALIA.InfoNiv.Client.Tests;

public class UploadTests : InfoNivTestContext
{
    private const string Csv = "niv,assureur\n2HGFC2F59JH542113,Boreal\n";
    /// <summary>
    /// xUnit builds a new instance for each test, so a test can add files to this list or change
    /// their status without affecting other tests.
    /// </summary>
    private MesFichiersDto mesFichiers = new() { Fichiers = { new FichierDto { Nom = "ancien_NIV.csv", CodeUtilisateur = "ASSUR-BOREAL", Type = "CSV", Taille = 1536, NbEnregistrement = 1234, DateSoumission = new DateTime(2026, 1, 2, 14, 5, 0), Statut = Statut.Traite } } };
    /// <summary>
    /// Left null, any request other than the list fetch gets an empty 200 OK.
    /// </summary>
    private HttpResponseMessage? reponseEnvoi;
    private HttpStatusCode statutListe = HttpStatusCode.OK;

    public UploadTests()
    {
        // The lambda reads the fields at call time, not at construction, so later changes such as
        // the file added before clicking upload show up in the next list refresh.
        Api = r => r.RequestUri!.AbsolutePath == "/api/FichierAssureur/MesFichiers"
            ? Json(mesFichiers, statutListe)
            : reponseEnvoi ?? new HttpResponseMessage(HttpStatusCode.OK);
    }

    private IRenderedComponent<Upload> RenderUpload()
    {
        var cut = Render<Upload>(p => p.AddCascadingValue("AccessToken", "jeton-infoniv"));
        // Waiting for one row per listed file ensures the initial list request has completed
        // before the test interacts with the page.
        cut.WaitForAssertion(() => Assert.Equal(mesFichiers.Fichiers.Count, cut.FindAll("tbody tr").Count));
        return cut;
    }

    private static void Choisir(IRenderedComponent<Upload> cut, string nom, string type, long taille, string contenu = Csv)
    {
        var change = new InputFileChangeEventArgs(new[] { new Fichier(nom, type, taille, Encoding.UTF8.GetBytes(contenu)) });
        // Invoking the handler through the renderer's dispatcher and blocking on Wait lets the
        // assertions run only after validation and re-rendering finish.
        cut.InvokeAsync(() => cut.FindComponent<InputFile>().Instance.OnChange.InvokeAsync(change)).Wait();
    }

    /// <summary>
    /// Single throws unless exactly one alert has that severity; InnerHtml exposes raw markup so
    /// tests can check inserted &lt;br&gt; and escaped characters.
    /// </summary>
    private static string Alerte(IRenderedComponent<Upload> cut, Severity severite) => cut.FindComponents<MudAlert>().Single(a => a.Instance.Severity == severite).Find(".mud-alert-message").InnerHtml;

    private IEnumerable<string> Cellules(IRenderedComponent<Upload> cut, int ligne) => cut.FindAll("tbody tr")[ligne].QuerySelectorAll("td").Select(td => td.TextContent.Trim());

    [Fact]
    public void ChosenFileShowsWithItsSize()
    {
        var cut = RenderUpload();

        Choisir(cut, "polices_NIV.csv", "text/csv", Csv.Length);

        Assert.Contains("polices_NIV.csv", cut.Find("button").TextContent);
        // The CSV text is 13 plus 25 characters, so 38 bytes, shown in octets.
        Assert.Contains("38 octets", cut.Find("button").TextContent);
        Assert.Empty(cut.FindComponents<MudAlert>());
    }

    [Theory]
    [InlineData("polices_NIV.txt", "text/plain", 10, "Format de fichier non supporté : seuls les fichiers .csv et .json sont acceptés.")]
    [InlineData("polices_niv.csv", "text/csv", 10, "Le nom du fichier doit contenir « NIV ».")]
    [InlineData("polices_NIV.json", "application/json", 209715201, "La taille du fichier dépasse la taille maximale permise de 200 Mo")]
    [InlineData("polices_NIV.csv", "text/csv", 0, "Le fichier est vide.")]
    public void RefusedFileShowsItsReason(string nom, string type, long taille, string message)
    {
        var cut = RenderUpload();
        // A valid file is chosen first; for the last two cases the refused name equals it, so the
        // assertions also prove the earlier selection was dropped.
        Choisir(cut, "polices_NIV.csv", "text/csv", Csv.Length);

        Choisir(cut, nom, type, taille);

        Assert.Equal(message, Alerte(cut, Severity.Error));
        Assert.DoesNotContain(nom, cut.Find("button").TextContent);
        Assert.DoesNotContain(cut.FindAll("button"), b => b.TextContent == "Téléverser");
    }

    [Fact]
    public void FileAboveQuarterOfMaximumIsKeptWithWarning()
    {
        var cut = RenderUpload();

        // 52428801 is one byte over 50 × 1048576, a quarter of 200 Mo; the file is kept with a
        // warning and its size is shown rounded to "50 Mo".
        Choisir(cut, "gros_NIV.csv", "text/csv", 52428801);

        Assert.Equal("Ce fichier est volumineux : son téléversement peut prendre plusieurs minutes.", Alerte(cut, Severity.Warning));
        Assert.Contains("50 Mo", cut.Find("button").TextContent);
    }

    [Fact]
    public void SendingPostsFileWithInfoNivAuthorizationThenRefreshesList()
    {
        var cut = RenderUpload();
        Choisir(cut, "polices_NIV.csv", "text/csv", Csv.Length);
        // Added before the click so that the refresh following a successful upload returns two
        // rows.
        mesFichiers.Fichiers.Add(new FichierDto { Nom = "polices_NIV.csv", Type = "CSV", Taille = Csv.Length, NbEnregistrement = 1, DateSoumission = new DateTime(2026, 1, 3), Statut = Statut.EnAttente });

        cut.FindAll("button").Single(b => b.TextContent == "Téléverser").Click();

        cut.WaitForAssertion(() => Assert.Equal("Fichier soumis avec succès!", Alerte(cut, Severity.Success)));
        var envoi = Requetes.Single(r => r.Requete.Method == HttpMethod.Post);
        Assert.Equal("/api/FichierAssureur/Upload", envoi.Requete.RequestUri!.AbsolutePath);
        Assert.Equal("InfoNIV jeton-infoniv", envoi.Requete.Headers.Authorization!.ToString());
        // Web defaults allow the camel-case JSON property names in the request body to bind to the
        // DTO's properties.
        var fichier = System.Text.Json.JsonSerializer.Deserialize<FichierAssureurDto>(envoi.Corps, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))!;
        Assert.Equal(("polices_NIV.csv", 38L, "text/csv", Csv), (fichier.Nom, fichier.Taille, fichier.ContentType, Encoding.UTF8.GetString(fichier.FichierBytes)));
        // The last request is the list refresh, which must carry the same token.
        Assert.Equal("jeton-infoniv", Requetes.Last().Requete.Headers.Authorization!.Parameter);
        Assert.Equal("/api/FichierAssureur/MesFichiers", Requetes.Last().Requete.RequestUri!.AbsolutePath);
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll("tbody tr").Count));
        // A successful upload clears the selected file from the button.
        Assert.DoesNotContain("polices_NIV.csv", cut.Find("button").TextContent);
    }

    [Fact]
    public void ServerErrorShowsItsTextWithLineBreaks()
    {
        // The newline and angle brackets check that the page turns newlines into <br> while
        // escaping the rest of the server text.
        reponseEnvoi = Json("Le fichier CSV est mal formé :\nLigne 2 : <2> colonnes", HttpStatusCode.BadRequest);
        var cut = RenderUpload();
        Choisir(cut, "polices_NIV.csv", "text/csv", Csv.Length);

        cut.FindAll("button").Single(b => b.TextContent == "Téléverser").Click();

        cut.WaitForAssertion(() => Assert.Equal("Le fichier CSV est mal formé :<br>Ligne 2 : &lt;2&gt; colonnes", Alerte(cut, Severity.Error)));
        // After a failed upload the selection stays, so the user can retry.
        Assert.Contains("polices_NIV.csv", cut.Find("button").TextContent);
    }

    [Fact]
    public void UnauthorizedSendShowsMessageBoxThenLoadsInfoZone()
    {
        reponseEnvoi = Json("Votre session a expiré.", HttpStatusCode.Unauthorized);
        // Dialogs appear inside this separately rendered provider, so the message box is searched
        // in its markup.
        var dialogues = Render<MudDialogProvider>();
        var cut = RenderUpload();
        Choisir(cut, "polices_NIV.csv", "text/csv", Csv.Length);

        cut.FindAll("button").Single(b => b.TextContent == "Téléverser").Click();

        dialogues.WaitForAssertion(() => Assert.Contains("Votre session a expiré.", dialogues.Markup));
        // Navigation must not happen until the user acknowledges the message.
        Assert.Empty(Navigation.History);
        dialogues.FindAll("button").Single(b => b.TextContent == "OK").Click();
        cut.WaitForAssertion(() => Assert.Equal("https://infozone.test/", Navigation.Uri));
        Assert.True(Navigation.History.First().Options.ForceLoad);
    }

    [Fact]
    public void FailedListRequestLoadsInfoZone()
    {
        statutListe = HttpStatusCode.Unauthorized;

        // Rendered directly because with the list request failing the table never gets rows to
        // wait for.
        var cut = Render<Upload>(p => p.AddCascadingValue("AccessToken", "perime"));

        cut.WaitForAssertion(() => Assert.Equal("https://infozone.test/", Navigation.Uri));
        Assert.True(Navigation.History.First().Options.ForceLoad);
        Assert.DoesNotContain("Mes fichiers", cut.Markup);
    }

    [Fact]
    public void MyFilesListsNewestFirstWithStatusChips()
    {
        // The submission dates make the expected order vide, ancien, gros, newest first; with no
        // record count set, the count cell shows 0.
        mesFichiers.Fichiers.Add(new FichierDto { Nom = "vide_NIV.json", Type = "JSON", Taille = 0, DateSoumission = new DateTime(2026, 1, 3, 9, 0, 0), Statut = Statut.Erreur });
        mesFichiers.Fichiers.Add(new FichierDto { Nom = "gros_NIV.csv", Type = "CSV", Taille = 1048000, NbEnregistrement = 5, DateSoumission = new DateTime(2025, 12, 1), Statut = Statut.EnTraitement });

        var cut = RenderUpload();

        Assert.Equal(new[] { "Nom du fichier", "Format", "Taille", "Nombre d'enregistrements", "Date de soumission", "Statut" }, cut.FindAll("thead th").Select(th => th.TextContent.Trim()));
        Assert.Equal(new[] { "vide_NIV.json", "JSON", "0 octets", "0", "2026-01-03 09h00", "Erreur" }, Cellules(cut, 0));
        // French number formatting may put a non-breaking or narrow no-break space in "1 234", so
        // both are normalised before comparing; 1536 bytes gives 1,5 Ko.
        Assert.Equal(new[] { "ancien_NIV.csv", "CSV", "1,5 Ko", "1 234", "2026-01-02 14h05", "Traité" }, Cellules(cut, 1).Select(c => c.Replace('\u00A0', ' ').Replace('\u202F', ' ')));
        Assert.Equal(new[] { "gros_NIV.csv", "CSV", "1 Mo", "5", "2025-12-01 00h00", "En traitement" }, Cellules(cut, 2));
        // The first MudChip<string> is skipped; the rest follow the rows, mapping Erreur, Traité
        // and EnTraitement to Error, Success and Secondary.
        Assert.Equal(new Color?[] { Color.Error, Color.Success, Color.Secondary }, cut.FindComponents<MudChip<string>>().Skip(1).Select(c => c.Instance.Color));
    }

    [Fact]
    public void UploaderColumnAndPendingChipShowForAdministrator()
    {
        mesFichiers.AfficherUploader = true;
        mesFichiers.Fichiers[0].Statut = Statut.EnAttente;

        var cut = RenderUpload();

        Assert.Equal("Téléversé par", cut.FindAll("thead th")[1].TextContent.Trim());
        Assert.Equal(new[] { "ancien_NIV.csv", "ASSUR-BOREAL", "CSV" }, Cellules(cut, 0).Take(3));
        Assert.Equal("En attente", Cellules(cut, 0).Last());
        // Index 1 skips the same leading chip; a pending file gets Color.Surface.
        Assert.Equal(Color.Surface, cut.FindComponents<MudChip<string>>()[1].Instance.Color);
    }

    [Fact]
    public void RefreshButtonFetchesListAgain()
    {
        var cut = RenderUpload();
        var avant = Chemins().Count;

        cut.Find(".mud-icon-button").Click();

        cut.WaitForAssertion(() => Assert.Equal(avant + 1, Chemins().Count(c => c == "/api/FichierAssureur/MesFichiers")));
    }

    [Fact]
    public void ListRefreshFailureShowsReasonAndLeavesRefreshUsable()
    {
        var cut = RenderUpload();
        // Swapped after the first render so only the refresh request fails.
        Api = _ => throw new HttpRequestException("Connexion perdue");

        cut.Find(".mud-icon-button").Click();

        cut.WaitForAssertion(() => Assert.Equal("Connexion perdue", Alerte(cut, Severity.Error)));
        // The refresh button must be enabled again after the failure.
        Assert.False(cut.Find(".mud-icon-button").HasAttribute("disabled"));
    }

    [Fact]
    public async Task LeavingThePageStopsThe30SecondRefresh()
    {
        RenderUpload();
        var avant = Chemins().Count;

        await DisposeComponentsAsync();
        // Waits one second past the 30-second interval; the request count must stay unchanged once
        // the component is disposed.
        await Task.Delay(TimeSpan.FromSeconds(31));

        Assert.Equal(avant, Chemins().Count);
    }

    /// <summary>
    /// The reported Size is independent of Contenu, so tests can claim 200 MB without allocating
    /// it; OpenReadStream ignores maxAllowedSize and returns a new stream over the same bytes on
    /// each call.
    /// </summary>
    private sealed record Fichier(string Name, string ContentType, long Size, byte[] Contenu) : IBrowserFile
    {
        public DateTimeOffset LastModified => DateTimeOffset.Now;

        public Stream OpenReadStream(long maxAllowedSize = 512000, CancellationToken cancellationToken = default) => new MemoryStream(Contenu);
    }
}
