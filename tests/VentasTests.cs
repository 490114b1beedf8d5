/*
 * Checks sales against stock and the cash session. A cash sale must lower each product's stock by
 * its quantity and add its total to the open session's cash sales. A sale with one line above its
 * stock must fail with "Stock insuficiente" and leave every stock and the sales list as they were.
 * Helpers create products with unique code and name, and build lines whose Importe is price times
 * quantity.
 */
using System;
using CalbeVio.Services;
using Xunit;

namespace CalbeVio.Tests
{
    public class VentasTests
    {
        [Fact]
        public void UnaVentaEnEfectivoBajaElStockYEntraEnLaCajaAbierta()
        {
            UsuarioRegistro usuario = EntornoPruebas.IniciarSesionComo("Empleado");
            ProductoRegistro funda = CrearProducto(100m, 5);
            ProductoRegistro mica = CrearProducto(50m, 3);
            long cajaId = DatabaseService.AbrirCaja(usuario.Id, 0m);

            try
            {
                // Total 250 is 2 x 100 plus 1 x 50, paid with 300.
                VentaRegistro venta = new VentaRegistro
                {
                    Folio = DatabaseService.ObtenerSiguienteFolioVenta(),
                    MetodoPago = "Efectivo",
                    Total = 250m,
                    ImporteRecibido = 300m,
                    Detalles = { Linea(funda, 2), Linea(mica, 1) }
                };

                long ventaId = DatabaseService.GuardarVenta(venta);

                // Stock drops by quantity: 5 - 2 = 3 for the first product, 3 - 1 = 2 for the
                // second.
                Assert.Equal(3, DatabaseService.ObtenerProductoPorId(funda.Id).Stock);
                Assert.Equal(2, DatabaseService.ObtenerProductoPorId(mica.Id).Stock);
                Assert.Contains(DatabaseService.ObtenerVentas(), v => v.Id == ventaId && v.Total == 250m);
                // The session counts the 250 total, not the 300 handed over.
                Assert.Equal(250m, DatabaseService.ObtenerSesionCajaAbierta().VentasEfectivo);
            }
            finally
            {
                DatabaseService.CerrarCaja(cajaId, usuario.Id, 0m);
            }
        }

        [Fact]
        public void UnaVentaMayorQueElStockSeRechazaSinCambiarNada()
        {
            // No cash session is opened, and the payment is by transfer.
            EntornoPruebas.IniciarSesionComo("Empleado");
            ProductoRegistro funda = CrearProducto(100m, 5);
            ProductoRegistro mica = CrearProducto(50m, 2);
            string folio = DatabaseService.ObtenerSiguienteFolioVenta();

            // The first line fits its stock; the second does not, so the whole sale is undone.
            VentaRegistro venta = new VentaRegistro
            {
                Folio = folio,
                MetodoPago = "Transferencia",
                Total = 250m,
                Detalles = { Linea(funda, 1), Linea(mica, 3) }
            };

            // The second line asks for 3 of a product with stock 2.
            var error = Assert.Throws<InvalidOperationException>(() => DatabaseService.GuardarVenta(venta));

            Assert.StartsWith("Stock insuficiente", error.Message);
            // The first line fit its stock, yet its stock is still 5, so its decrease was undone
            // with the rest.
            Assert.Equal(5, DatabaseService.ObtenerProductoPorId(funda.Id).Stock);
            Assert.Equal(2, DatabaseService.ObtenerProductoPorId(mica.Id).Stock);
            // No sale with this folio was stored.
            Assert.DoesNotContain(DatabaseService.ObtenerVentas(), v => v.Folio == folio);
        }

        private static ProductoRegistro CrearProducto(decimal precio, int stock)
        {
            ProductoRegistro producto = new ProductoRegistro
            {
                Codigo = "P-" + Guid.NewGuid().ToString("N"),
                Nombre = "Producto " + Guid.NewGuid().ToString("N"),
                Precio = precio,
                Stock = stock
            };

            // The saved Id is copied back so sale lines can refer to the product.
            producto.Id = DatabaseService.GuardarProducto(producto);

            return producto;
        }

        /// <summary>
        /// Importe is price times quantity, for example 100 x 2 = 200.
        /// </summary>
        private static DetalleVentaRegistro Linea(ProductoRegistro producto, int cantidad)
        {
            return new DetalleVentaRegistro
            {
                ProductoId = producto.Id,
                Codigo = producto.Codigo,
                Producto = producto.Nombre,
                Cantidad = cantidad,
                PrecioUnitario = producto.Precio,
                Importe = producto.Precio * cantidad
            };
        }
    }
}
