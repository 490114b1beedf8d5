/*
 * Checks that a photo of a repair is stored under its folio with its type, and that a copy of the
 * file is placed in an Evidencias folder beside the database. It also checks that a card deposit
 * saved with a repair is recorded as one payment whose method is "Tarjeta".
 */
using System;
using System.IO;
using System.Linq;
using CalbeVio.Services;
using Xunit;

namespace CalbeVio.Tests
{
    public class EvidenciasTests
    {
        [Fact]
        public void UnaFotoGuardadaSeEncuentraPorSuFolioConSuTipoYCopiadaEnLaCarpetaDeDatos()
        {
            string folio = "OT-" + Guid.NewGuid().ToString("N");
            string imagen = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".jpg");
            // The four bytes only matter as content to compare with the stored copy.
            File.WriteAllBytes(imagen, new byte[] { 1, 2, 3, 4 });

            DatabaseService.GuardarEvidenciaReparacion(folio, TipoEvidenciaService.RecepcionCaptura2, imagen);

            var evidencia = Assert.Single(DatabaseService.ObtenerEvidenciasPorReparacion(folio));
            Assert.Equal(TipoEvidenciaService.RecepcionCaptura2, evidencia.Tipo);
            string carpetaEvidencias = Path.Combine(
                Path.GetDirectoryName(DatabaseService.ObtenerRutaBaseDatos()), "Evidencias");
            // The stored path must sit directly in the Evidencias folder next to the database
            // file, not at the source image's temporary path.
            Assert.Equal(carpetaEvidencias, Path.GetDirectoryName(evidencia.RutaArchivo));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(evidencia.RutaArchivo));
        }

        [Fact]
        public void UnAnticipoConTarjetaSeGuardaConSuPagoComoTarjeta()
        {
            // A user is signed in first, so the save runs with a current user.
            EntornoPruebas.IniciarSesionComo("Empleado");
            var reparacion = new ReparacionRegistro
            {
                Folio = "OT-" + Guid.NewGuid().ToString("N"),
                Cliente = "Cliente " + Guid.NewGuid().ToString("N"),
                Telefono = Guid.NewGuid().ToString("N").Substring(0, 10),
                Marca = "Apple",
                Modelo = "iPhone",
                Problema = "Pantalla",
                Estado = "Recibido",
                Total = 1000,
                Anticipo = 300
            };

            // The method name "Tarjeta débito" is passed here, and the next check expects the
            // payment to read plain "Tarjeta".
            DatabaseService.GuardarReparacionConAnticipo(reparacion, "Tarjeta débito");

            var pago = Assert.Single(DatabaseService.ObtenerPagosReparacion(reparacion.Id));
            Assert.Equal("Tarjeta", pago.MetodoPago);
            Assert.Equal(300m, pago.Monto);
        }
    }
}
