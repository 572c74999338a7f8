/*
 * Renders MainLayout around a fixed body text and checks the header and notice: greeting, culture
 * picker and sign-out for a signed-in user, the notice per environment name, and the upload page's
 * token exchange with InfoZone when accepted, refused or missing.
 */
using System.Net;
using Bunit;
using GARVALIA.InfoNiv.Client.Layout;
using GARVALIA.InfoNiv.Core.Shared.Dtos;

namespace GARVALIA.InfoNiv.Client.Tests;

public class MainLayoutTests : InfoNivTestContext
{
    /// <summary>
    /// The placeholder body tells each test whether the layout rendered its content.
    /// </summary>
    private IRenderedComponent<MainLayout> RenderLayout() => Render<MainLayout>(p => p.Add(l => l.Body, b => b.AddContent(0, "contenu de la page")));

    [Fact]
    public void SignedInHeaderShowsUserAndSignsOut()
    {
        Auth.SetAuthorized("Marie Tremblay");

        var cut = RenderLayout();

        cut.WaitForAssertion(() => Assert.Contains("contenu de la page", cut.Markup));
        // The first two spans, joined by a no-break space, form the greeting.
        Assert.Equal("Bienvenue,\u00A0Marie Tremblay", string.Concat(cut.FindAll(".top-row span").Take(2).Select(s => s.TextContent)));
        Assert.NotEmpty(cut.FindAll(".dropdown-culture"));
        cut.Find("button.logoutButton").Click();
        Assert.Equal("http://localhost/authentication/logout", Navigation.Uri);
    }

    [Fact]
    public void EnvironmentNoticeNamesEnvironmentAndCloses()
    {
        var cut = RenderLayout();

        // The context's default environment, Development, is called local in the notice.
        cut.WaitForAssertion(() => Assert.Equal("Vous êtes dans l'environnement local. Les données affichées sont fictives.", cut.Find(".mud-alert-message").TextContent));
        cut.Find(".mud-alert button").Click();
        Assert.Empty(cut.FindAll(".mud-alert"));
    }

    /// <summary>
    /// dev is shown under a translated name, test as is, and prod gets no notice.
    /// </summary>
    [Theory]
    [InlineData("dev", "Vous êtes dans l'environnement Développement. Les données affichées sont fictives.")]
    [InlineData("test", "Vous êtes dans l'environnement test. Les données affichées sont fictives.")]
    [InlineData("prod", null)]
    public void EnvironmentNoticeFollowsEnvironmentName(string environnement, string? notice)
    {
        Environnement = environnement;

        var cut = RenderLayout();

        cut.WaitForAssertion(() => Assert.Contains("contenu de la page", cut.Markup));
        Assert.Equal(notice, cut.FindAll(".mud-alert-message").SingleOrDefault()?.TextContent);
    }

    [Fact]
    public void UploadPageWithAcceptedTokenShowsUserAndLeadsBackToInfoZone()
    {
        Navigation.NavigateTo("/upload?jetonID=jeton-infozone");
        // Only token validation returns a user; every other call, such as the language post, gets
        // an empty 200.
        Api = r => r.RequestUri!.AbsolutePath == "/api/Compte/ValiderJeton"
            ? Json(new JWTTokenResponseDto { NomUtilisateur = "Louis Gagnon", AccessToken = "jeton-infoniv" })
            : new HttpResponseMessage(HttpStatusCode.OK);

        var cut = RenderLayout();

        cut.WaitForAssertion(() => Assert.Contains("contenu de la page", cut.Markup));
        // The language is posted before the InfoZone token from the query string is exchanged.
        Assert.Equal(new[] { ("/api/Langage", "\"fr-CA\""), ("/api/Compte/ValiderJeton", "\"jeton-infozone\"") }, Requetes.Select(r => (r.Requete.RequestUri!.AbsolutePath, r.Corps)));
        Assert.Contains("Louis Gagnon", cut.Find(".top-row").TextContent);
        // The upload page uses its own notice text and hides the culture picker.
        Assert.Equal("Vous êtes dans l'environnement local. Ne soumettez que des données fictives.", cut.Find(".mud-alert-message").TextContent);
        Assert.Empty(cut.FindAll(".dropdown-culture"));
        cut.Find("button.logoutButton").Click();
        // Sign-out here leaves for the configured InfoZone address with a full reload, not the
        // sign-out route.
        Assert.Equal("https://infozone.test/", Navigation.Uri);
        Assert.True(Navigation.History.First().Options.ForceLoad);
    }

    /// <summary>
    /// A refused token costs two requests, with validation among them; without jetonID only one
    /// goes out.
    /// </summary>
    [Theory]
    [InlineData("/upload?jetonID=invente", 2)]
    [InlineData("/upload", 1)]
    public void UploadPageWithRefusedOrMissingTokenLoadsInfoZone(string adresse, int requetes)
    {
        Navigation.NavigateTo(adresse);
        Api = r => r.RequestUri!.AbsolutePath == "/api/Compte/ValiderJeton" ? Json("Jeton invalide", HttpStatusCode.Unauthorized) : new HttpResponseMessage(HttpStatusCode.OK);

        var cut = RenderLayout();

        cut.WaitForAssertion(() => Assert.Equal("https://infozone.test/", Navigation.Uri));
        Assert.True(Navigation.History.First().Options.ForceLoad);
        Assert.Equal(requetes, Requetes.Count);
        Assert.DoesNotContain("contenu de la page", cut.Markup);
    }
}
