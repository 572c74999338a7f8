// Stand-in (local runs only) for the InfoZone site: a page that sends each user of
// data/utilisateurs.json to the upload page with a fresh token that ValiderJeton accepts.
using System.Net;

namespace GARVALIA.InfoNiv.Stubs;

public static class InfoZoneStandIn
{
    public static void MapInfoZoneStandIn(this WebApplication app)
    {
        app.MapGet("/infozone", (StubState state) =>
        {
            var liens = string.Concat(state.Utilisateurs.Select(u =>
            {
                var jeton = StubState.NouveauJeton();
                state.Jetons[jeton] = u;
                return $"<li><a href=\"/upload?jetonID={jeton}\">{WebUtility.HtmlEncode(u.Nom)}</a> ({u.Code}{(u.Administrateur ? ", administrateur" : "")})</li>";
            }));
            return Results.Content($"""
                <!DOCTYPE html>
                <html lang="fr"><head><meta charset="utf-8"><title>InfoZone</title></head>
                <body>
                <h1>InfoZone (stand-in)</h1>
                <p>Téléverser des fichiers infoNIV en tant que :</p>
                <ul>{liens}</ul>
                </body></html>
                """, "text/html; charset=utf-8");
        });
    }
}
