/*
 * Lists the caller's files, with a flag for showing the uploader column.
 */
namespace GARVALIA.InfoNiv.Core.Shared.Dtos
{
    public class MesFichiersDto
    {
        public List<FichierDto> Fichiers { get; set; } = new();
        public bool AfficherUploader { get; set; }
    }
}
