/*
 * Base for the client tests: each test gets a bUnit context with a fixed culture, fake
 * authorization, MudBlazor, localization, an InfoZone base URL and a host environment name. Both
 * named HttpClients send through Repondeur, which logs each request with its body in Requetes and
 * answers with the Api delegate as it stands at that moment, so a test can change the answer
 * midway.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using Bunit;
using Bunit.TestDoubles;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor.Services;

// The tests set the process-wide culture that the components read.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GARVALIA.InfoNiv.Client.Tests;

/// <summary>
/// Registers the services that Program.cs registers, with bUnit's JS interop, navigation and
/// authorization fakes, and a message handler of the test's own answering as the API.
/// </summary>
public abstract class InfoNivTestContext : BunitContext, IAsyncLifetime
{
    /// <summary>
    /// Added to from the handler, possibly off the test thread, so writes and Chemins lock it.
    /// </summary>
    protected readonly List<(HttpRequestMessage Requete, string Corps)> Requetes = new();
    protected Func<HttpRequestMessage, HttpResponseMessage> Api = _ => new HttpResponseMessage(HttpStatusCode.OK);
    /// <summary>
    /// Read only when the Hote singleton is first resolved, so a test sets it before rendering.
    /// </summary>
    protected string Environnement = "Development";
    protected readonly BunitAuthorizationContext Auth;

    protected InfoNivTestContext(string culture = "fr-CA")
    {
        // All four are set so the current thread and threads started later share the culture.
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(culture);
        // Loose mode answers unplanned JS calls with default values instead of failing the test.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Auth = AddAuthorization();
        Services.AddMudServices();
        Services.AddLocalization(options => options.ResourcesPath = "../GARVALIA.InfoNiv.Core.Shared/Resources");
        Services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["InfoZoneBaseUrl"] = "https://infozone.test/" }).Build());
        Services.AddSingleton<IWebAssemblyHostEnvironment>(_ => new Hote(Environnement));
        foreach (var nom in new[] { "GARVALIA.InfoNiv.HttpApi", "ServerAPI.NoAuthenticationClient" })
        {
            Services.AddHttpClient(nom, client => client.BaseAddress = new Uri("http://localhost/")).ConfigurePrimaryHttpMessageHandler(() => new Repondeur(this));
        }
        // A plain injected HttpClient is the API client.
        Services.AddScoped(sp => sp.GetRequiredService<IHttpClientFactory>().CreateClient("GARVALIA.InfoNiv.HttpApi"));
    }

    // MudBlazor's services are disposed asynchronously only.
    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;

    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();

    protected BunitNavigationManager Navigation => (BunitNavigationManager)Services.GetRequiredService<NavigationManager>();

    protected List<string> Chemins() { lock (Requetes) { return Requetes.Select(r => r.Requete.RequestUri!.AbsolutePath).ToList(); } }

    /// <summary>
    /// Builds a response whose content is valeur serialized as JSON, with 200 unless another status
    /// is given.
    /// </summary>
    protected static HttpResponseMessage Json(object valeur, HttpStatusCode statut = HttpStatusCode.OK) => new(statut) { Content = JsonContent.Create(valeur) };

    private sealed class Repondeur(InfoNivTestContext test) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage requete, CancellationToken annulation)
        {
            // A request with no content is logged with an empty body.
            var corps = requete.Content == null ? "" : await requete.Content.ReadAsStringAsync(annulation);
            lock (test.Requetes) { test.Requetes.Add((requete, corps)); }
            return test.Api(requete);
        }
    }

    private sealed record Hote(string Environment) : IWebAssemblyHostEnvironment
    {
        public string BaseAddress => "http://localhost/";
    }
}
