/*
 * Holds one entry of a repair's change history: the repair it belongs to, its folio, a date kept
 * as text, the kind of change, the before and after states, and a detail text.
 */
namespace CalbeVio.Services
{
    public class HistorialReparacionRegistro
    {
        public long Id { get; set; }
        public long ReparacionId { get; set; }
        public string Folio { get; set; } = "";
        public string Fecha { get; set; } = "";

        public string TipoCambio { get; set; } = "";
        public string EstadoAnterior { get; set; } = "";
        public string EstadoNuevo { get; set; } = "";
        public string Detalle { get; set; } = "";
    }
}
