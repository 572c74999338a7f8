/*
 * Entry point of the WebAssembly app. It registers the root components, two named HTTP clients on
 * the host base address and MSAL sign-in from configuration. It then builds the host and chooses
 * the culture before RunAsync, so the first render and every localizer already use it. The culture
 * comes from the lang query value, then the value stored through blazorCulture, then the fr-CA
 * fallback.
 */
using GARVALIA.InfoNiv.Client;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.Authentication.WebAssembly.Msal.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using MudBlazor.Services;
using System.Globalization;
using System.Web;

namespace GARVALIA.InfoNiv.Client
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            var builder = WebAssemblyHostBuilder.CreateDefault(args);

            builder.RootComponents.Add<App>("#app");
            builder.RootComponents.Add<HeadOutlet>("head::after");

            // BaseAddressAuthorizationMessageHandler adds an access token to requests aimed at the
            // app base address, so this client needs a signed-in user.
            builder.Services.AddHttpClient("GARVALIA.InfoNiv.HttpApi", client => client.BaseAddress = new Uri(builder.HostEnvironment.BaseAddress)).AddHttpMessageHandler<BaseAddressAuthorizationMessageHandler>();
            // Carries no token handler. MainLayout uses it for the language report and the token
            // validation, which happen without MSAL sign-in.
            builder.Services.AddHttpClient("ServerAPI.NoAuthenticationClient", client => client.BaseAddress = new Uri(builder.HostEnvironment.BaseAddress));

            // Any component injecting HttpClient directly receives the token-carrying client.
            builder.Services.AddScoped(sp => sp.GetRequiredService<IHttpClientFactory>().CreateClient("GARVALIA.InfoNiv.HttpApi"));

            builder.Services.AddMsalAuthentication(options =>
            {
                builder.Configuration.Bind("AzureAd", options.ProviderOptions.Authentication);
                options.ProviderOptions.DefaultAccessTokenScopes.Add(builder.Configuration["ApiScope"]);
                // Sign-in uses a full-page redirect to the identity provider, not a popup.
                options.ProviderOptions.LoginMode = "redirect";
            });

            builder.Services.AddMudServices();

            builder.Services.AddLocalization(options => { options.ResourcesPath = "../GARVALIA.InfoNiv.Core.Shared/Resources"; });

            string culture = "fr-CA";

            var host = builder.Build();

            IJSRuntime jsRuntime = host.Services.GetRequiredService<IJSRuntime>();
            // The NavigationManager already holds the start URI after Build, so the query can be
            // read before the app runs.
            Uri uri = new Uri(host.Services.GetRequiredService<NavigationManager>().Uri);
            // A "lang" query value wins over the stored choice and is saved back through
            // blazorCulture.set, so it persists across later visits. A query or stored value that
            // names no culture is ignored, so it is never saved and cannot stop the start.
            string? lang = HttpUtility.ParseQueryString(uri.Query)["lang"];
            if (lang != null && IsKnownCulture(lang))
            {
                culture = lang;
                await jsRuntime.InvokeVoidAsync("blazorCulture.set", culture);
            }
            else
            {
                string? storedCulture = await jsRuntime.InvokeAsync<string>("blazorCulture.get");
                if (storedCulture != null && IsKnownCulture(storedCulture))
                {
                    culture = storedCulture;
                }
            }

            // For example, "?lang=en-CA" gives en-CA here and stores it. A later visit without
            // lang reads en-CA back through blazorCulture.get.
            CultureInfo cultureInfo = CultureInfo.GetCultureInfo(culture);

            CultureInfo.CurrentCulture = cultureInfo;

            CultureInfo.CurrentUICulture = cultureInfo;

            // Setting the thread defaults as well makes threads started later use the same
            // culture, not only the current one.
            CultureInfo.DefaultThreadCurrentCulture = cultureInfo;

            CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;

            await host.RunAsync();
        }

        /// <summary>
        /// Returns false only for CultureNotFoundException. Any other exception from GetCultureInfo
        /// propagates to Main.
        /// </summary>
        private static bool IsKnownCulture(string name)
        {
            try
            {
                CultureInfo.GetCultureInfo(name);
                return true;
            }
            catch (CultureNotFoundException)
            {
                return false;
            }
        }
    }
}
