/*
 * Holds two display records for the cash register screens, one for a single sale and one for a
 * past cash session. Most fields are text already formatted for display, kept next to the raw
 * values they come from.
 */
namespace CalbeVio.Views
{
    public class VentaCajaItem
    {
        /// <summary>
        /// Each sale keeps both the raw Fecha text and a FechaMostrar display version.
        /// </summary>
        public long Id { get; set; }
        public string Folio { get; set; } = "";
        public string Fecha { get; set; } = "";
        public string FechaMostrar { get; set; } = "";
        public string Cliente { get; set; } = "";
        public string MetodoPago { get; set; } = "";
        public string TotalMostrar { get; set; } = "";
        /// <summary>
        /// Total keeps the numeric amount, and TotalMostrar holds its formatted text.
        /// </summary>
        public decimal Total { get; set; }
    }

    public class HistorialCajaItem
    {
        /// <summary>
        /// Every amount in a history entry is stored only as display text, from the opening fund
        /// through to the counted cash and the difference.
        /// </summary>
        public long Id { get; set; }
        public string AperturaMostrar { get; set; } = "";
        public string CierreMostrar { get; set; } = "";
        public string Usuario { get; set; } = "";
        public string FondoInicialMostrar { get; set; } = "";
        public string VentasEfectivoMostrar { get; set; } = "";
        public string EntradasMostrar { get; set; } = "";
        public string SalidasMostrar { get; set; } = "";
        public string EfectivoEsperadoMostrar { get; set; } = "";
        public string EfectivoContadoMostrar { get; set; } = "";
        public string DiferenciaMostrar { get; set; } = "";
        public string Estado { get; set; } = "";
    }
}
