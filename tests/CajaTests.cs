/*
 * Runs one cash session through its whole life: it opens with 500, adds an entry of 300 and a
 * withdrawal of 150, checks that a second open for the same user is refused, then closes with 600
 * counted. The expected cash is 500 + 300 − 150 = 650, and the difference is 600 − 650 = −50.
 */
using System;
using System.Linq;
using CalbeVio.Services;
using Xunit;

namespace CalbeVio.Tests
{
    public class CajaTests
    {
        [Fact]
        public void AbrirMoverYCerrarCajaConSuDiferencia()
        {
            UsuarioRegistro usuario = EntornoPruebas.IniciarSesionComo("Encargado");
            long cajaId = DatabaseService.AbrirCaja(usuario.Id, 500m);

            try
            {
                // The Guid makes each concept unique to this run.
                DatabaseService.RegistrarMovimientoCaja(cajaId, usuario.Id, "Entrada", "Cambio " + Guid.NewGuid(), 300m);
                DatabaseService.RegistrarMovimientoCaja(cajaId, usuario.Id, "Salida", "Refacción " + Guid.NewGuid(), 150m);
                Assert.Throws<InvalidOperationException>(() => DatabaseService.AbrirCaja(usuario.Id, 100m));
            }
            finally
            {
                // The session is closed in finally, so a failing assertion does not leave it open.
                DatabaseService.CerrarCaja(cajaId, usuario.Id, 600m);
            }

            SesionCajaRegistro cerrada = DatabaseService.ObtenerHistorialSesionesCaja().Single(s => s.Id == cajaId);
            Assert.Equal("Cerrada", cerrada.Estado);
            Assert.Equal((300m, 150m, 650m), (cerrada.Entradas, cerrada.Salidas, cerrada.EfectivoEsperado));
            Assert.Equal(-50m, cerrada.Diferencia);
        }
    }
}
