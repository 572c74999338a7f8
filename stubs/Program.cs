// Stand-in server (local runs only): serves the built InfoNiv client over https in the Development
// environment, and replaces the InfoNiv API, the Azure AD sign-in and InfoZone, none of which can be
// had here.
using GARVALIA.InfoNiv.Stubs;

var builder = WebApplication.CreateBuilder(args);

// Files of up to 200 MiB arrive base64-encoded in JSON.
builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = 300L * 1024 * 1024);
builder.Services.AddSingleton(new StubState(builder.Environment.ContentRootPath));

var app = builder.Build();

app.UseBlazorFrameworkFiles();
app.UseStaticFiles();

app.MapSignInStandIn();
app.MapInfoNivApiStandIn();
app.MapInfoZoneStandIn();

app.MapFallbackToFile("index.html");

app.Run();
