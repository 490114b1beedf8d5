using System;
using System.Linq;
using CalbeVio.Services;
using Xunit;

namespace CalbeVio.Tests
{
    public class InventarioHistorialTests
    {
        [Fact]
        public void ElHistorialListaLosMovimientosDelMasNuevoAlMasViejoConElStockAntesYDespues()
        {
            string codigo = "H" + Guid.NewGuid().ToString("N").Substring(0, 12);

            long productoId = DatabaseService.GuardarProducto(new ProductoRegistro
            {
                Codigo = codigo,
                Nombre = "Producto " + codigo,
                Costo = 10m,
                Precio = 20m,
                Stock = 5
            });

            // The three movements usually fall in the same second, so the order cannot rest on Fecha.
            DatabaseService.RegistrarEntradaInventario(productoId, 3, "Compra", "F-" + codigo, 12m);
            DatabaseService.RegistrarSalidaInventario(productoId, 2, "Merma", "S-" + codigo);

            var movimientos = DatabaseService.ObtenerMovimientosProducto(productoId);

            Assert.Equal(
                new[] { "Salida 2: 8→6", "Entrada 3: 5→8", "Entrada 5: 0→5" },
                movimientos.Select(m => $"{m.Tipo} {m.Cantidad}: {m.StockAnterior}→{m.StockNuevo}"));
            Assert.Equal(new[] { "Merma", "Compra", "Stock inicial" }, movimientos.Select(m => m.Motivo));
        }
    }
}
