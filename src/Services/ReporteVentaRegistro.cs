namespace CalbeVio.Services
{
    /// <summary>
    /// One sale as the reports list it, with the name of the user who made it.
    /// </summary>
    public class ReporteVentaRegistro
    {
        public long Id { get; set; }
        public string Folio { get; set; } = "";
        public string Fecha { get; set; } = "";
        public string Cliente { get; set; } = "";
        public string MetodoPago { get; set; } = "";
        public decimal Total { get; set; }

        public long UsuarioId { get; set; }
        public long SesionCajaId { get; set; }

        public string NombreUsuario { get; set; } = "";
    }
}
