/*
 * Checks the period reports. As "Encargado", it makes a cash and a card sale in a session opened
 * with 500 plus a 200 entry. As "Empleado", with no session open, it makes a transfer sale and an
 * "Otro" sale. It then checks that the per-employee summary splits each user's total by payment
 * method, and that passing a user id limits sales, sessions and cash movements to that user. A
 * second test checks that all four report queries reject a start date later than the end date.
 */
using System;
using CalbeVio.Services;
using Xunit;

namespace CalbeVio.Tests
{
    public class ReportesTests
    {
        [Fact]
        public void ElReporteDelPeriodoSeparaPorEmpleadoYMetodoYFiltraPorEmpleado()
        {
            var producto = new ProductoRegistro
            {
                Codigo = "REP-" + Guid.NewGuid().ToString("N"),
                Nombre = "Producto reporte",
                Precio = 100m,
                Stock = 10
            };
            // Sale lines point at this Id, so it is taken from the save.
            producto.Id = DatabaseService.GuardarProducto(producto);

            var cajero = EntornoPruebas.IniciarSesionComo("Encargado");
            long sesionId = DatabaseService.AbrirCaja(cajero.Id, 500m);

            try
            {
                DatabaseService.RegistrarMovimientoCaja(sesionId, cajero.Id, "Entrada", "Cambio " + Guid.NewGuid(), 200m);
                Vender(producto, "Efectivo", 100m);
                Vender(producto, "Tarjeta", 40m);
            }
            finally
            {
                // 800 is the 500 opening plus the 200 entry plus the 100 cash sale; the 40 card
                // sale brings in no cash.
                DatabaseService.CerrarCaja(sesionId, cajero.Id, 800m);
            }

            // The sale has no user field, so the two sales below are credited to whoever holds the
            // session, as the summary asserts show.
            var vendedor = EntornoPruebas.IniciarSesionComo("Empleado");
            Vender(producto, "Transferencia", 30m);
            Vender(producto, "Otro", 20m);

            // A window from yesterday to tomorrow covers everything made today at any hour.
            DateTime desde = DateTime.Today.AddDays(-1);
            DateTime hasta = DateTime.Today.AddDays(1);

            var resumen = DatabaseService.ObtenerResumenEmpleadosReporte(desde, hasta);
            // Assert.Single requires exactly one summary row per user.
            var deCajero = Assert.Single(resumen, r => r.UsuarioId == cajero.Id);
            var deVendedor = Assert.Single(resumen, r => r.UsuarioId == vendedor.Id);
            // 140 is 100 cash plus 40 card, with zero in transfers and others.
            Assert.Equal((2, 140m, 100m, 0m, 40m, 0m),
                (deCajero.NumeroVentas, deCajero.TotalVendido, deCajero.Efectivo, deCajero.Transferencias, deCajero.Tarjeta, deCajero.Otros));
            // 50 is 30 by transfer plus 20 by "Otro", which falls under Otros.
            Assert.Equal((2, 50m, 0m, 30m, 0m, 20m),
                (deVendedor.NumeroVentas, deVendedor.TotalVendido, deVendedor.Efectivo, deVendedor.Transferencias, deVendedor.Tarjeta, deVendedor.Otros));

            var ventasVendedor = DatabaseService.ObtenerVentasReporte(desde, hasta, vendedor.Id);
            Assert.Equal(2, ventasVendedor.Count);
            Assert.All(ventasVendedor, v => Assert.Equal(vendedor.Id, v.UsuarioId));
            Assert.Equal(vendedor.Id, Assert.Single(DatabaseService.ObtenerResumenEmpleadosReporte(desde, hasta, vendedor.Id)).UsuarioId);
            // The employee never opened a session, so the session and movement reports are empty
            // for that user.
            Assert.Empty(DatabaseService.ObtenerSesionesCajaReporte(desde, hasta, vendedor.Id));
            Assert.Empty(DatabaseService.ObtenerMovimientosCajaReporte(desde, hasta, vendedor.Id));

            Assert.Equal(sesionId, Assert.Single(DatabaseService.ObtenerSesionesCajaReporte(desde, hasta, cajero.Id)).Id);
            // Only the 200 entry comes back, so the sales are not listed as cash movements in this
            // report.
            Assert.Equal(200m, Assert.Single(DatabaseService.ObtenerMovimientosCajaReporte(desde, hasta, cajero.Id)).Monto);
        }

        [Fact]
        public void DesdePosteriorAHastaSeRechaza()
        {
            // The start date is one day after the end date.
            DateTime desde = DateTime.Today.AddDays(1);
            DateTime hasta = DateTime.Today;

            Assert.Throws<ArgumentException>(() => DatabaseService.ObtenerVentasReporte(desde, hasta));
            Assert.Throws<ArgumentException>(() => DatabaseService.ObtenerSesionesCajaReporte(desde, hasta));
            Assert.Throws<ArgumentException>(() => DatabaseService.ObtenerMovimientosCajaReporte(desde, hasta));
            Assert.Throws<ArgumentException>(() => DatabaseService.ObtenerResumenEmpleadosReporte(desde, hasta));
        }

        /// <summary>
        /// Builds a one-line sale of quantity 1 whose unit price and received amount both equal the
        /// total, so no change is due.
        /// </summary>
        private static void Vender(ProductoRegistro producto, string metodoPago, decimal total)
        {
            DatabaseService.GuardarVenta(new VentaRegistro
            {
                Folio = "V-" + Guid.NewGuid().ToString("N"),
                MetodoPago = metodoPago,
                Total = total,
                ImporteRecibido = total,
                Detalles =
                {
                    new DetalleVentaRegistro
                    {
                        ProductoId = producto.Id,
                        Codigo = producto.Codigo,
                        Producto = producto.Nombre,
                        Cantidad = 1,
                        PrecioUnitario = total
                    }
                }
            });
        }
    }
}
