/*
 * Pairs a validated user's name with the access token issued for them.
 */
namespace GARVALIA.InfoNiv.Core.Shared.Dtos
{
    public class JWTTokenResponseDto
    {
        public string NomUtilisateur { get; set; }
        public string AccessToken { get; set; }
    }
}
