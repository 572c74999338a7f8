// Stand-in (local runs only): what the stand-ins for the InfoNiv API, the Azure AD sign-in and
// InfoZone share: the stub's users and vehicles, read from data/, and the tokens and files they record.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using GARVALIA.InfoNiv.Core.Shared.Dtos;

namespace GARVALIA.InfoNiv.Stubs;

public record Utilisateur(string Code, string Nom, bool Administrateur);

/// <summary>A signed-in Azure AD user, as the sign-in stand-in's tokens describe it.</summary>
public record Session(string Nom, string Oid, string Nonce, string ClientId);

public record Autorisation(Session Session, string CodeChallenge);

public class StubState
{
    public StubState(string contentRoot)
    {
        Utilisateurs = Lire<List<Utilisateur>>(Path.Combine(contentRoot, "data", "utilisateurs.json"));
        Vehicules = Lire<List<VehiculeDto>>(Path.Combine(contentRoot, "data", "vehicules.json"));
    }

    public List<Utilisateur> Utilisateurs { get; }
    public List<VehiculeDto> Vehicules { get; }

    /// <summary>Sign-in stand-in: authorization codes, refresh tokens, and bearer access tokens by user name.</summary>
    public ConcurrentDictionary<string, Autorisation> Codes { get; } = new();
    public ConcurrentDictionary<string, Session> RefreshTokens { get; } = new();
    public ConcurrentDictionary<string, string> AccessTokens { get; } = new();

    /// <summary>Tokens that the InfoZone stand-in issued, and the InfoNIV access tokens that ValiderJeton gave for them.</summary>
    public ConcurrentDictionary<string, Utilisateur> Jetons { get; } = new();
    public ConcurrentDictionary<string, Utilisateur> JetonsInfoNiv { get; } = new();

    public ConcurrentQueue<FichierDto> Fichiers { get; } = new();

    public static string NouveauJeton() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    private static T Lire<T>(string chemin) => JsonSerializer.Deserialize<T>(File.ReadAllText(chemin))!;
}
