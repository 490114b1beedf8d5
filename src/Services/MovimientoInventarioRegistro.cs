namespace CalbeVio.Services
{
    /// <summary>
    /// One stock movement of a product, with the stock before and after it.
    /// </summary>
    public class MovimientoInventarioRegistro
    {
        public long Id { get; set; }
        public long ProductoId { get; set; }

        public string Tipo { get; set; } = "";
        public int Cantidad { get; set; }
        public int StockAnterior { get; set; }
        public int StockNuevo { get; set; }

        public string Motivo { get; set; } = "";
        public string Referencia { get; set; } = "";
        public decimal CostoUnitario { get; set; }

        public string Fecha { get; set; } = "";
    }
}
