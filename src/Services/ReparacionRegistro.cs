/*
 * Holds one repair order as plain properties: customer contact, device identifiers, problem and
 * diagnosis, state, dates kept as text, and money amounts.
 */
namespace CalbeVio.Services
{
    public class ReparacionRegistro
    {
        public long Id { get; set; }
        public string Folio { get; set; } = "";
        public string FechaRecepcion { get; set; } = "";
        public long ClienteId { get; set; }
        public string Cliente { get; set; } = "";
        public string Telefono { get; set; } = "";
        public string Correo { get; set; } = "";

        public string Marca { get; set; } = "";
        public string Modelo { get; set; } = "";
        public string Color { get; set; } = "";
        public string IMEI { get; set; } = "";
        public string Serial { get; set; } = "";
        public string PinPassword { get; set; } = "";

        public string Problema { get; set; } = "";
        public string Diagnostico { get; set; } = "";
        public string Estado { get; set; } = "";

        public string FechaPrometida { get; set; } = "";

        public decimal Total { get; set; }

        /// <summary>
        /// Reads ConfiguracionService.ObtenerMoneda on every get and appends whatever it returns
        /// after the amount; Total 1500 with "MXN" under en-US gives "1,500.00 MXN". Unlike
        /// MonedaService, no symbol lookup or MXN default is applied.
        /// </summary>
        public string TotalMostrar
        {
            get
            {
                string simbolo = ConfiguracionService.ObtenerMoneda();
                return $"{Total:N2} {simbolo}";
            }
        }
        /// <summary>
        /// Anticipo and Saldo are set independently; nothing in this class keeps Saldo equal to
        /// Total minus Anticipo.
        /// </summary>
        public decimal Anticipo { get; set; }
        public decimal Saldo { get; set; }

        public string Garantia { get; set; } = "";
        public string Notas { get; set; } = "";
        public string FechaCreacion { get; set; } = "";
    }
}
