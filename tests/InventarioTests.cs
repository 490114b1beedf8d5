/*
 * Follows one product's stock: 5 at creation, plus 3 from a purchase makes 8, a sale of 9 is
 * refused because it exceeds 8, and a sale of 2 leaves 6.
 */
using System;
using System.Linq;
using CalbeVio.Services;
using Xunit;

namespace CalbeVio.Tests
{
    public class InventarioTests
    {
        [Fact]
        public void AltaConStockEntradaYSalidaQueNoSuperaElStock()
        {
            var producto = new ProductoRegistro { Codigo = "P-" + Guid.NewGuid().ToString("N"), Nombre = "Pantalla", Costo = 100m, Precio = 250m, Stock = 5 };
            long id = DatabaseService.GuardarProducto(producto);

            DatabaseService.RegistrarEntradaInventario(id, 3, "Compra", "F-1", 90m);
            // The refused sale must leave the stock at 8, which the later history rows confirm.
            Assert.Throws<InvalidOperationException>(() => DatabaseService.RegistrarSalidaInventario(id, 9, "Venta"));
            DatabaseService.RegistrarSalidaInventario(id, 2, "Venta");

            Assert.Equal(6, DatabaseService.ObtenerProductoPorId(id).Stock);
            // The history lists them newest first, even when they fall in the same second.
            var movimientos = DatabaseService.ObtenerMovimientosProducto(id)
                .Select(m => (m.Tipo, m.Cantidad, m.StockAnterior, m.StockNuevo, m.Motivo));
            // The creation stock also appears in the history, as an "Entrada" of 5 from 0 with the
            // motive "Stock inicial".
            Assert.Equal(new[]
            {
                ("Salida", 2, 8, 6, "Venta"),
                ("Entrada", 3, 5, 8, "Compra"),
                ("Entrada", 5, 0, 5, "Stock inicial")
            }, movimientos);
        }
    }
}
