/*
 * Display row types for reports: an employee filter entry that pairs a numeric Id with a label,
 * plus rows for sales, cash sessions, per-employee summaries and cash movements. Apart from that
 * Id, every property is a string that starts empty, so amounts, dates and counts are stored
 * already formatted for display and are never null.
 */
namespace CalbeVio.Views
{
    /// <summary>
    /// A report filter option: Id identifies the employee, and NombreMostrar is only the visible
    /// label.
    /// </summary>
    public class EmpleadoFiltroReporte
    {
        public long Id { get; set; }
        public string NombreMostrar { get; set; } = "";
    }

    public class VentaReporteVisual
    {
        public string Folio { get; set; } = "";
        public string Fecha { get; set; } = "";
        public string Cliente { get; set; } = "";
        public string Vendedor { get; set; } = "";
        public string MetodoPagoMostrar { get; set; } = "";
        public string TotalMostrar { get; set; } = "";
    }

    public class CajaReporteVisual
    {
        public string Usuario { get; set; } = "";
        public string Apertura { get; set; } = "";
        public string Cierre { get; set; } = "";
        public string FondoInicial { get; set; } = "";
        public string Entradas { get; set; } = "";
        public string Salidas { get; set; } = "";
        public string Esperado { get; set; } = "";
        public string Contado { get; set; } = "";
        public string Diferencia { get; set; } = "";
        public string Estado { get; set; } = "";
    }

    /// <summary>
    /// Per-employee totals: the sale count and each payment-method amount have their own text
    /// column.
    /// </summary>
    public class ResumenEmpleadoReporteVisual
    {
        public string Empleado { get; set; } = "";
        public string NumeroVentas { get; set; } = "";
        public string TotalVendido { get; set; } = "";
        public string Efectivo { get; set; } = "";
        public string Transferencias { get; set; } = "";
        public string Tarjeta { get; set; } = "";
        public string Otros { get; set; } = "";
    }

    public class MovimientoCajaReporteVisual
    {
        public string Fecha { get; set; } = "";
        public string Usuario { get; set; } = "";
        public string Tipo { get; set; } = "";
        public string Concepto { get; set; } = "";
        public string Monto { get; set; } = "";
        public string Notas { get; set; } = "";
    }
}
