/*
 * Holds one movement within a cash session: its type, amount, concept, a date kept as text, notes,
 * and the recording user's id and display name.
 */
namespace CalbeVio.Services
{
    public class MovimientoCajaRegistro
    {
        public long Id { get; set; }
        public long SesionCajaId { get; set; }
        public long UsuarioId { get; set; }

        public string Tipo { get; set; } = "";
        public decimal Monto { get; set; }

        public string Concepto { get; set; } = "";

        public string Fecha { get; set; } = "";
        public string Notas { get; set; } = "";

        public string NombreUsuario { get; set; } = "";
    }
}
