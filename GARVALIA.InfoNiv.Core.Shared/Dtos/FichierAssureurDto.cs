/*
 * Holds one uploaded file: its bytes, name, size and content type.
 */
namespace GARVALIA.InfoNiv.Core.Shared.Dtos
{
    public class FichierAssureurDto
    {
        public byte[] FichierBytes { get; set; }
        public string Nom { get; set; }
        public long Taille { get; set; }
        public string ContentType { get; set; }
    }
}
