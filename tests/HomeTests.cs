/*
 * Drives the search page: the textarea's text is posted as one JSON string and the returned
 * vehicles fill a table; the tests also cover the required-field message, a failed search and the
 * reset button.
 */
using System.Net;
using Bunit;
using GARVALIA.InfoNiv.Client.Pages;
using GARVALIA.InfoNiv.Core.Shared.Dtos;
using MudBlazor;

namespace GARVALIA.InfoNiv.Client.Tests;

public class HomeTests : InfoNivTestContext
{
    public HomeTests()
    {
        // Every request gets these two vehicles whatever it asked, so INCONNU in the search still
        // yields two rows; the second has no expiry date.
        Api = _ => Json(new[]
        {
            new VehiculeDto { Niv = "2HGFC2F59JH542113", NomAssureur = "Assurances Boréal", NumeroPolice = "BOR-100234", DateEntreeVigueur = new DateTime(2025, 3, 1), DateExpiration = new DateTime(2026, 2, 28), DateMiseAJour = new DateTime(2025, 3, 2) },
            new VehiculeDto { Niv = "5YJ3E1EA8LF612204", NomAssureur = "Assurances Boréal", NumeroPolice = "BOR-100871", DateEntreeVigueur = new DateTime(2026, 1, 10), DateMiseAJour = new DateTime(2026, 1, 11) }
        });
    }

    /// <summary>
    /// Change updates the bound text before Submit runs the form handler; results can arrive later,
    /// so callers wait with WaitForAssertion.
    /// </summary>
    private IRenderedComponent<Home> Rechercher(string nivs)
    {
        var cut = Render<Home>();
        cut.Find("textarea").Change(nivs);
        cut.Find("form").Submit();
        return cut;
    }

    [Fact]
    public void SearchPostsTypedNivsAndListsVehicles()
    {
        var cut = Rechercher("2HGFC2F59JH542113\n5YJ3E1EA8LF612204, INCONNU");

        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll("tbody tr").Count));
        var (requete, corps) = Assert.Single(Requetes);
        Assert.Equal("/api/Vehicule/RechercherParNivs", requete.RequestUri!.AbsolutePath);
        // The raw text is sent unsplit, with its newline escaped in the JSON string.
        Assert.Equal("\"2HGFC2F59JH542113\\n5YJ3E1EA8LF612204, INCONNU\"", corps);
        Assert.Equal(new[] { "2HGFC2F59JH542113", "Assurances Boréal", "BOR-100234", "2025-03-01", "2026-02-28", "2025-03-02" }, cut.FindAll("tbody tr")[0].QuerySelectorAll("td").Select(td => td.TextContent));
        // An expiry left at its default shows as an italic dash.
        Assert.Equal("<i>-</i>", cut.FindAll("tbody tr")[1].QuerySelectorAll("td")[4].InnerHtml);
    }

    [Fact]
    public void EmptyBoxShowsRequiredMessageAndSendsNothing()
    {
        var cut = Rechercher("");

        Assert.Contains("Le NIV est obligatoire.", cut.Markup);
        Assert.Empty(Requetes);
        Assert.Empty(cut.FindAll("table"));
    }

    [Fact]
    public void FailedSearchShowsReasonFreesButtonsAndDropsEarlierResults()
    {
        var messages = Render<MudSnackbarProvider>();
        var cut = Rechercher("2HGFC2F59JH542113");
        cut.WaitForAssertion(() => Assert.NotEmpty(cut.FindAll("table")));
        // Swapped after the first search, so the next submit gets a 500; the old table must go and
        // no button may stay disabled.
        Api = _ => new HttpResponseMessage(HttpStatusCode.InternalServerError);

        cut.Find("form").Submit();

        messages.WaitForAssertion(() => Assert.Contains("Erreur: ", messages.Markup));
        Assert.Empty(cut.FindAll("table"));
        Assert.DoesNotContain(cut.FindAll("button"), b => b.HasAttribute("disabled"));
    }

    [Fact]
    public void NewSearchClearsTextAndResults()
    {
        var cut = Rechercher("2HGFC2F59JH542113");
        cut.WaitForAssertion(() => Assert.NotEmpty(cut.FindAll("table")));

        cut.FindAll("button").Single(b => b.TextContent == "Nouvelle recherche").Click();

        Assert.Empty(cut.FindAll("table"));
        // The textarea may render no value attribute, so null counts as empty.
        Assert.Equal("", cut.Find("textarea").GetAttribute("value") ?? "");
    }
}
