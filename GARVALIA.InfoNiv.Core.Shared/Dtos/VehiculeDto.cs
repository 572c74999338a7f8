/*
 * One insurance record returned by a Niv search: insurer name, policy number, effective and expiry
 * dates, and last update time.
 */
namespace GARVALIA.InfoNiv.Core.Shared.Dtos
{
    public class VehiculeDto
    {
        public string Niv { get; set; }
        public string NomAssureur { get; set; }
        public string NumeroPolice { get; set; }
        public DateTime DateEntreeVigueur { get; set; }
        public DateTime DateExpiration { get; set; }
        public DateTime DateMiseAJour { get; set; }
    }
}
