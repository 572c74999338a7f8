/*
 * Renders the whole App from its router down to check where each kind of visitor lands: the login
 * route, the not-found text kept inside the layout, or an access-denied alert.
 */
using Bunit;
using Bunit.TestDoubles;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;

namespace GARVALIA.InfoNiv.Client.Tests;

public class AppTests : InfoNivTestContext
{
    [Fact]
    public void AnonymousUserOnSearchPageIsSentToLogin()
    {
        // An empty stub stands in for the MSAL view, so reaching the login route starts no real
        // sign-in.
        ComponentFactories.AddStub<RemoteAuthenticatorView>();

        Render<App>();

        Assert.Equal("http://localhost/authentication/login", Navigation.Uri);
    }

    [Fact]
    public void UnknownAddressShowsNotFoundInsideLayout()
    {
        Navigation.NavigateTo("/nulle-part");

        var cut = Render<App>();

        cut.WaitForAssertion(() => Assert.Contains("Désolé, il n'y a rien à cette adresse.", cut.Find("article").TextContent));
        Assert.Equal("http://localhost/nulle-part", Navigation.Uri);
    }

    [Fact]
    public void SignedInUserWithoutRightsSeesAlert()
    {
        Auth.SetAuthorized("Marie Tremblay", AuthorizationState.Unauthorized);

        var cut = Render<App>();

        cut.WaitForAssertion(() => Assert.Equal("Vous n'êtes pas autorisé à accéder à cette ressource.", cut.Find("article p[role=alert]").TextContent));
    }
}
