/*
 * Runs a repair order through its whole life inside one cash session opened with 0: saved with a
 * 500 cash advance, paid 300 more in cash, refused a card payment above the balance, then moved to
 * "Listo" and given a new total. After each step it checks the stored order, its history and the
 * session's expected cash, and the finally block always closes the session.
 */
using System;
using System.Linq;
using CalbeVio.Services;
using Xunit;

namespace CalbeVio.Tests
{
    public class ReparacionesTests
    {
        [Fact]
        public void RecibirConAnticipoEnEfectivoCobrarYCambiarEstado()
        {
            UsuarioRegistro usuario = EntornoPruebas.IniciarSesionComo("Encargado");
            // An opening amount of 0 means the session's expected cash is made only of the money
            // this test records.
            long cajaId = DatabaseService.AbrirCaja(usuario.Id, 0m);

            try
            {
                string folio = DatabaseService.ObtenerSiguienteFolio();
                var reparacion = new ReparacionRegistro
                {
                    Folio = folio,
                    FechaRecepcion = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    Cliente = "Cliente " + Guid.NewGuid(),
                    Modelo = "Equipo de prueba",
                    Problema = "No enciende",
                    Estado = "Recibido",
                    Total = 1500m,
                    Anticipo = 500m,
                    FechaCreacion = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };

                // Later steps read reparacion.Id, so this save is expected to set the Id on the
                // object it is given.
                DatabaseService.GuardarReparacionConAnticipo(reparacion, "Efectivo");
                Assert.Matches(@"^OT-\d{6}$", folio);
                Assert.Contains(DatabaseService.ObtenerMovimientosCaja(cajaId),
                    m => m.Tipo == "Entrada" && m.Monto == 500m && m.Concepto == "Anticipo reparación " + folio);

                DatabaseService.RegistrarPagoReparacion(reparacion.Id, 300m, "Efectivo");
                // After the 300 payment the balance is 1500 - 800 = 700, so an 800 payment exceeds
                // it and is expected to be refused.
                Assert.Throws<InvalidOperationException>(() => DatabaseService.RegistrarPagoReparacion(reparacion.Id, 800m, "Tarjeta"));
                // 800 is 0 opening + 500 advance + 300 cash payment; the refused card payment adds
                // nothing.
                Assert.Equal(800m, DatabaseService.ObtenerSesionCajaAbierta().EfectivoEsperado);

                ReparacionRegistro guardada = DatabaseService.ObtenerReparacionPorId(reparacion.Id);
                // Payments add to Anticipo (500 + 300 = 800), and Saldo is 1500 - 800 = 700.
                Assert.Equal((folio, 800m, 700m), (guardada.Folio, guardada.Anticipo, guardada.Saldo));

                guardada.Estado = "Listo";
                guardada.Diagnostico = "Cambio de batería";
                Assert.True(DatabaseService.ActualizarReparacion(guardada));

                var historial = DatabaseService.ObtenerHistorialReparacion(reparacion.Id);
                // History comes back newest first, one entry per action: creation, then the
                // payment, then the state change.
                Assert.Equal(new[] { "Cambio de estado", "Pago", "Creación" }, historial.Select(h => h.TipoCambio));
                Assert.Equal(("Recibido", "Listo"), (historial[0].EstadoAnterior, historial[0].EstadoNuevo));

                // A new total, with the balance the edit view derives from it.
                guardada.Total = 2000m;
                guardada.Saldo = guardada.Total - guardada.Anticipo;
                Assert.True(DatabaseService.ActualizarReparacion(guardada));
                ReparacionRegistro editada = DatabaseService.ObtenerReparacionPorId(reparacion.Id);
                // 2000 - 800 = 1200, so the saved balance follows the new total and the anticipo
                // is left alone.
                Assert.Equal((2000m, 1200m), (editada.Total, editada.Saldo));
            }
            finally
            {
                // Closing in finally keeps a failed assertion from leaving this session open for
                // later tests.
                DatabaseService.CerrarCaja(cajaId, usuario.Id, 0m);
            }
        }
    }
}
