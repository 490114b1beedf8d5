/*
 * Plain data holder for one inventory product, with money as decimal, stock counts as int and
 * dates kept as text.
 */
namespace CalbeVio.Services
{
    /// <summary>
    /// One inventory product. Stock changes only through the inventory movements.
    /// </summary>
    public class ProductoRegistro
    {
        public long Id { get; set; }
        public string Codigo { get; set; } = "";
        public string Nombre { get; set; } = "";
        public string Categoria { get; set; } = "";
        public string Marca { get; set; } = "";

        public decimal Costo { get; set; }
        public decimal Precio { get; set; }

        /// <summary>
        /// This value is shown as the current stock in the inventory history and next to each
        /// product in the sale search.
        /// </summary>
        public int Stock { get; set; }
        public int StockMinimo { get; set; }

        public string Ubicacion { get; set; } = "";
        public string Notas { get; set; } = "";
        /// <summary>
        /// A new product starts active unless set otherwise.
        /// </summary>
        public bool Activo { get; set; } = true;

        public string FechaRegistro { get; set; } = "";
        public string FechaActualizacion { get; set; } = "";
    }
}
