/*
 * Holds one employee's sales summary row: sale count, total sold, and per-method amounts for cash,
 * transfers, card and others.
 */
namespace CalbeVio.Services
{
    public class ReporteEmpleadoRegistro
    {
        public long UsuarioId { get; set; }
        public string NombreUsuario { get; set; } = "";
        public int NumeroVentas { get; set; }
        public decimal TotalVendido { get; set; }
        public decimal Efectivo { get; set; }
        public decimal Transferencias { get; set; }
        public decimal Tarjeta { get; set; }
        public decimal Otros { get; set; }
    }
}
