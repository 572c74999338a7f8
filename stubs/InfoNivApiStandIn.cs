// Stand-in (local runs only) for the InfoNiv server's HTTP API: it searches the vehicles of
// data/vehicules.json, validates the tokens that the InfoZone stand-in issued, and reads, counts and
// records the files sent to it in memory.
using System.Text;
using System.Text.Json;
using GARVALIA.InfoNiv.Core.Shared.Dtos;
using GARVALIA.InfoNiv.Core.Shared.Enums;
using Microsoft.AspNetCore.Mvc;

namespace GARVALIA.InfoNiv.Stubs;

public static class InfoNivApiStandIn
{
    public static void MapInfoNivApiStandIn(this WebApplication app)
    {
        var api = app.MapGroup("/api");

        api.MapPost("/Langage", ([FromBody] string langue, ILogger<StubState> log) =>
        {
            log.LogInformation("Langue du client : {Langue}", langue);
            return Results.Ok();
        });

        api.MapPost("/Vehicule/RechercherParNivs", ([FromBody] string nivs, HttpRequest req, StubState state) =>
        {
            if (Jeton(req, "Bearer") is not { } jeton || !state.AccessTokens.ContainsKey(jeton))
            {
                return Results.Unauthorized();
            }
            var demandes = nivs.Split([' ', ',', ';', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
            return Results.Ok(state.Vehicules.Where(v => demandes.Contains(v.Niv)));
        });

        api.MapPost("/Compte/ValiderJeton", ([FromBody] string jeton, StubState state) =>
        {
            if (!state.Jetons.TryGetValue(jeton, out var utilisateur))
            {
                return Results.Json("Jeton invalide ou expiré.", statusCode: StatusCodes.Status401Unauthorized);
            }
            var accessToken = StubState.NouveauJeton();
            state.JetonsInfoNiv[accessToken] = utilisateur;
            return Results.Ok(new JWTTokenResponseDto { NomUtilisateur = utilisateur.Nom, AccessToken = accessToken });
        });

        api.MapPost("/FichierAssureur/Upload", (FichierAssureurDto fichier, HttpRequest req, StubState state) =>
        {
            if (UtilisateurInfoNiv(req, state) is not { } utilisateur)
            {
                return NonAutorise();
            }
            var json = fichier.ContentType == "application/json";
            var texte = Encoding.UTF8.GetString(fichier.FichierBytes ?? []).TrimStart('\uFEFF');
            var (nombre, erreur) = json ? CompterJson(texte) : CompterCsv(texte);
            if (erreur != null)
            {
                return Results.Json(erreur, statusCode: StatusCodes.Status400BadRequest);
            }
            state.Fichiers.Enqueue(new FichierDto
            {
                Nom = fichier.Nom, CodeUtilisateur = utilisateur.Code, Type = json ? "JSON" : "CSV", Taille = fichier.FichierBytes?.LongLength ?? 0,
                NbEnregistrement = nombre, DateSoumission = DateTime.Now, Statut = nombre == 0 ? Statut.Erreur : Statut.EnAttente
            });
            return Results.Ok();
        });

        // An administrator sees every user's files, with the uploader column.
        api.MapGet("/FichierAssureur/MesFichiers", (HttpRequest req, StubState state) =>
        {
            if (UtilisateurInfoNiv(req, state) is not { } utilisateur)
            {
                return NonAutorise();
            }
            return Results.Ok(new MesFichiersDto
            {
                AfficherUploader = utilisateur.Administrateur,
                Fichiers = state.Fichiers.Where(f => utilisateur.Administrateur || f.CodeUtilisateur == utilisateur.Code).Select(Traitement).ToList()
            });
        });
    }

    /// <summary>A received file waits 20 s, is processed for 40 s more, then is done; one without records stays in error.</summary>
    private static FichierDto Traitement(FichierDto f)
    {
        var age = DateTime.Now - f.DateSoumission;
        var statut = f.Statut == Statut.Erreur ? Statut.Erreur
            : age < TimeSpan.FromSeconds(20) ? Statut.EnAttente
            : age < TimeSpan.FromSeconds(60) ? Statut.EnTraitement : Statut.Traite;
        return new FichierDto { Nom = f.Nom, CodeUtilisateur = f.CodeUtilisateur, Type = f.Type, Taille = f.Taille, NbEnregistrement = f.NbEnregistrement, DateSoumission = f.DateSoumission, Statut = statut };
    }

    /// <summary>Records are the non-blank lines below the header; each must have the header's number of columns.</summary>
    private static (long, string?) CompterCsv(string texte)
    {
        var lignes = texte.Split('\n').Select((l, i) => (Texte: l.TrimEnd('\r'), Numero: i + 1)).Where(l => l.Texte.Trim().Length > 0).ToList();
        if (lignes.Count == 0)
        {
            return (0, "Le fichier CSV ne contient aucune ligne.");
        }
        var separateur = lignes[0].Texte.Contains(';') ? ';' : ',';
        var colonnes = lignes[0].Texte.Split(separateur).Length;
        var erreurs = lignes.Skip(1).Where(l => l.Texte.Split(separateur).Length != colonnes)
            .Select(l => $"Ligne {l.Numero} : {l.Texte.Split(separateur).Length} colonne(s) au lieu de {colonnes}.").ToList();
        return erreurs.Count == 0 ? (lignes.Count - 1, null) : (0, "Le fichier CSV est mal formé :\n" + string.Join("\n", erreurs.Take(10)));
    }

    /// <summary>Records are the items of the array that the file holds.</summary>
    private static (long, string?) CompterJson(string texte)
    {
        try
        {
            using var document = JsonDocument.Parse(texte);
            return document.RootElement.ValueKind == JsonValueKind.Array
                ? (document.RootElement.GetArrayLength(), null)
                : (0, "Le fichier JSON doit contenir un tableau d'enregistrements.");
        }
        catch (JsonException ex)
        {
            return (0, "Le fichier JSON est mal formé :\n" + ex.Message);
        }
    }

    private static string? Jeton(HttpRequest req, string schema)
    {
        var entete = req.Headers.Authorization.ToString();
        return entete.StartsWith(schema + " ", StringComparison.Ordinal) ? entete[(schema.Length + 1)..] : null;
    }

    private static Utilisateur? UtilisateurInfoNiv(HttpRequest req, StubState state) =>
        Jeton(req, "InfoNIV") is { } jeton && state.JetonsInfoNiv.TryGetValue(jeton, out var utilisateur) ? utilisateur : null;

    private static IResult NonAutorise() => Results.Json("Votre session a expiré.\nReconnectez-vous à InfoZone.", statusCode: StatusCodes.Status401Unauthorized);
}
