/*
 * Plain data holders for a sale: VentaRegistro carries the sale header and a Detalles list of
 * DetalleVentaRegistro rows, which point back through VentaId and at a product through ProductoId.
 * String properties start non-null and Detalles starts as an empty list, so readers need no null
 * checks.
 */
using System.Collections.Generic;

namespace CalbeVio
{
    public class VentaRegistro
    {
        public long Id { get; set; }
        public string Folio { get; set; } = "";
        public string Fecha { get; set; } = "";
        public string Cliente { get; set; } = "Público general";
        public string MetodoPago { get; set; } = "Efectivo";
        public decimal Total { get; set; }
        public decimal ImporteRecibido { get; set; }
        /// <summary>
        /// A text field kept beside the decimal Total; nothing here keeps the two in step.
        /// </summary>
        public string TotalMostrar { get; set; } = "";
        public long UsuarioId { get; set; }
        public long SesionCajaId { get; set; }
        public string FechaCreacion { get; set; } = "";
        public List<DetalleVentaRegistro> Detalles { get; set; } = new();
    }

    public class DetalleVentaRegistro
    {
        public long Id { get; set; }
        public long VentaId { get; set; }
        public long ProductoId { get; set; }
        public string Codigo { get; set; } = "";
        public string Producto { get; set; } = "";
        public int Cantidad { get; set; }
        public decimal PrecioUnitario { get; set; }
        public decimal Importe { get; set; }
    }
}
