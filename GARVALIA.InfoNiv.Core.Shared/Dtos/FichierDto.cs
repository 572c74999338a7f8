/*
 * Describes one submitted file as listed back to users: owner code, format, byte size, record
 * count, submission time and processing status.
 */
using GARVALIA.InfoNiv.Core.Shared.Enums;

namespace GARVALIA.InfoNiv.Core.Shared.Dtos
{
    public class FichierDto
    {
        public string Nom { get; set; }
        public string CodeUtilisateur { get; set; }
        public string Type { get; set; }
        public long Taille { get; set; }
        public long NbEnregistrement { get; set; }
        public DateTime DateSoumission { get; set; }
        public Statut Statut { get; set; }
    }
}
