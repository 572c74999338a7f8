// Stand-in (local runs only) for the Azure AD sign-in: just enough of OpenID Connect for the real
// MSAL script to sign a user in by name, with no password, and to sign out. Its tokens are unsigned.
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GARVALIA.InfoNiv.Stubs;

public static class SignInStandIn
{
    private const string TenantId = "7d1c5b8e-0000-4000-8000-00000000c1a5";

    public static void MapSignInStandIn(this WebApplication app)
    {
        var ad = app.MapGroup("/stub-ad");

        ad.MapGet("/v2.0/.well-known/openid-configuration", (HttpRequest req) =>
        {
            var b = Base(req);
            return Results.Json(new
            {
                issuer = b + "/v2.0",
                authorization_endpoint = b + "/oauth2/v2.0/authorize",
                token_endpoint = b + "/oauth2/v2.0/token",
                end_session_endpoint = b + "/oauth2/v2.0/logout",
                jwks_uri = b + "/discovery/v2.0/keys",
                response_types_supported = new[] { "code" },
                response_modes_supported = new[] { "fragment", "query" }
            });
        });
        // Publishes no keys, unlike Azure AD, whose key set lists the public keys its signed
        // tokens can be checked against.
        ad.MapGet("/discovery/v2.0/keys", () => Results.Json(new { keys = Array.Empty<object>() }));

        // A silent request (hidden frame) cannot show the page: it is told to sign in interactively.
        ad.MapGet("/oauth2/v2.0/authorize", (HttpRequest req) => req.Query["prompt"] == "none"
            ? Results.Redirect($"{req.Query["redirect_uri"]}#error=login_required&state={Uri.EscapeDataString(req.Query["state"].ToString())}")
            : Page(null));

        // The form posts back to the same address, query string included.
        ad.MapPost("/oauth2/v2.0/authorize", async (HttpRequest req, StubState state) =>
        {
            var q = req.Query;
            var nom = (await req.ReadFormAsync())["name"].ToString().Trim();
            if (nom.Length == 0)
            {
                return Page("Le nom est obligatoire.");
            }
            // The oid is derived from the typed name's MD5 hash, so one name always gets the same
            // oid; Azure AD gives each directory user its own fixed object id instead.
            var oid = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(nom))).ToString();
            var code = StubState.NouveauJeton();
            state.Codes[code] = new Autorisation(new Session(nom, oid, q["nonce"].ToString(), q["client_id"].ToString()), q["code_challenge"].ToString());
            return Results.Redirect($"{q["redirect_uri"]}#code={code}&state={Uri.EscapeDataString(q["state"].ToString())}");
        });

        ad.MapPost("/oauth2/v2.0/token", async (HttpRequest req, StubState state) =>
        {
            var form = await req.ReadFormAsync();
            Session? session = null;
            // Only the S256 form of the code challenge is checked, and client_id and redirect_uri
            // are not compared; Azure AD also accepts the plain method and checks the redirect
            // address against the one used for the code.
            if (form["grant_type"] == "authorization_code" && state.Codes.TryRemove(form["code"].ToString(), out var autorisation)
                && autorisation.CodeChallenge == Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString()))))
            {
                session = autorisation.Session;
            }
            else if (form["grant_type"] == "refresh_token" && state.RefreshTokens.TryGetValue(form["refresh_token"].ToString(), out var existante))
            {
                session = existante;
            }
            if (session == null)
            {
                return Results.Json(new { error = "invalid_grant", error_description = "Unknown or used code or refresh token." }, statusCode: 400);
            }

            var accessToken = StubState.NouveauJeton();
            state.AccessTokens[accessToken] = session.Nom;
            var refreshToken = StubState.NouveauJeton();
            state.RefreshTokens[refreshToken] = session;
            var maintenant = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var claims = new
            {
                iss = Base(req) + "/v2.0", aud = session.ClientId, iat = maintenant, nbf = maintenant, exp = maintenant + 3600,
                nonce = session.Nonce, sub = session.Oid, oid = session.Oid, tid = TenantId, name = session.Nom, preferred_username = session.Nom, ver = "2.0"
            };
            return Results.Json(new
            {
                token_type = "Bearer",
                scope = form["scope"].ToString(),
                expires_in = 3600,
                ext_expires_in = 3600,
                access_token = accessToken,
                refresh_token = refreshToken,
                id_token = $"{Encode(new { alg = "none", typ = "JWT" })}.{Encode(claims)}.",
                client_info = Encode(new { uid = session.Oid, utid = TenantId })
            });
        });

        // The client finds its sign-out state again from the state it is sent back.
        ad.MapGet("/oauth2/v2.0/logout", (HttpRequest req) =>
            Results.Redirect($"{req.Query["post_logout_redirect_uri"]}?state={Uri.EscapeDataString(req.Query["state"].ToString())}"));
    }

    private static string Base(HttpRequest req) => $"{req.Scheme}://{req.Host}/stub-ad";

    private static string Encode(object valeur) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(valeur));

    private static IResult Page(string? erreur) => Results.Content($"""
        <!DOCTYPE html>
        <html lang="fr"><head><meta charset="utf-8"><title>Connexion</title></head>
        <body>
        <h1>Connexion (stand-in Azure AD)</h1>
        <p style="color:#b00020">{WebUtility.HtmlEncode(erreur)}</p>
        <form method="post">
        <label>Nom <input name="name" autofocus></label>
        <button type="submit">Se connecter</button>
        </form>
        </body></html>
        """, "text/html; charset=utf-8");
}
