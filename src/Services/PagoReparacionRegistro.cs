/*
 * Holds one payment toward a repair: amount, method, type and a text date. Its cash session and
 * cash movement links are nullable, so a payment may have neither.
 */
namespace CalbeVio.Services
{
    public class PagoReparacionRegistro
    {
        public long Id { get; set; }
        public long ReparacionId { get; set; }
        public long UsuarioId { get; set; }
        public long? SesionCajaId { get; set; }
        public long? MovimientoCajaId { get; set; }

        public decimal Monto { get; set; }
        public string MetodoPago { get; set; } = "";
        public string Fecha { get; set; } = "";
        public string Tipo { get; set; } = "";

        public string NombreUsuario { get; set; } = "";
    }
}
