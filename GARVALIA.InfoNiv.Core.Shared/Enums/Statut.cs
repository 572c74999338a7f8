/*
 * Processing states of a submitted file, from waiting to done or failed.
 */
namespace GARVALIA.InfoNiv.Core.Shared.Enums
{
    public enum Statut
    {
        EnAttente,
        EnTraitement,
        Traite,
        Erreur
    }
}
