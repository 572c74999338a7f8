/*
 * Checks the culture picker under the default fr-CA culture: a new choice is saved through
 * blazorCulture.set, posted to /api/Langage and followed by a forced reload of the same address,
 * even when the post cannot get a token; picking fr-CA again does nothing.
 */
using System.Globalization;
using Bunit;
using GARVALIA.InfoNiv.Client.Components;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using MudBlazor;

namespace GARVALIA.InfoNiv.Client.Tests;

public class CultureDropDownTests : InfoNivTestContext
{
    /// <summary>
    /// The popover provider must be rendered for MudSelect; ValueChanged is raised directly instead
    /// of opening the list, and Wait blocks until the handler ends.
    /// </summary>
    private void Choisir(string culture)
    {
        Render<MudPopoverProvider>();
        var cut = Render<CultureDropDown>();
        var select = cut.FindComponent<MudSelect<CultureInfo>>();
        cut.InvokeAsync(() => select.Instance.ValueChanged.InvokeAsync(new CultureInfo(culture))).Wait();
    }

    [Fact]
    public void NewChoiceIsStoredPostedAndReloadsPage()
    {
        Navigation.NavigateTo("/nulle-part");

        Choisir("en-US");

        Assert.Equal("en-US", JSInterop.VerifyInvoke("blazorCulture.set").Arguments.Single());
        var (requete, corps) = Assert.Single(Requetes);
        Assert.Equal(("/api/Langage", "\"en-US\""), (requete.RequestUri!.AbsolutePath, corps));
        Assert.Equal("http://localhost/nulle-part", Navigation.History.First().Uri);
        Assert.True(Navigation.History.First().Options.ForceLoad);
    }

    [Fact]
    public void SignedOutChoiceStillReloadsPage()
    {
        // Every API call now fails as when no access token is available and login needs a
        // redirect.
        Api = _ => throw new AccessTokenNotAvailableException(Navigation, new AccessTokenResult(AccessTokenResultStatus.RequiresRedirect, null!, "authentication/login", null), null);

        Choisir("en-US");

        Assert.Equal("en-US", JSInterop.VerifyInvoke("blazorCulture.set").Arguments.Single());
        Assert.True(Navigation.History.First().Options.ForceLoad);
    }

    [Fact]
    public void ChoosingCurrentLanguageDoesNothing()
    {
        Choisir("fr-CA");

        Assert.Empty(JSInterop.Invocations["blazorCulture.set"]);
        Assert.Empty(Requetes);
        Assert.Empty(Navigation.History);
    }
}
