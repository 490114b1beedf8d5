/*
 * Checks that restoring a backup brings back both the workshop settings and the database rows as
 * they were when the backup was made. Changes made after the backup are dropped, and the restore
 * leaves an emergency copy on disk.
 */
using System;
using System.IO;
using CalbeVio.Services;
using CalbeVio.Views;
using Xunit;

namespace CalbeVio.Tests
{
    public class RespaldoTests
    {
        [Fact]
        public void RestaurarDevuelveLaBaseDeDatosYLaConfiguracionDelRespaldo()
        {
            string nombre = "Taller " + Guid.NewGuid();
            string antes = "Antes " + Guid.NewGuid();
            string despues = "Después " + Guid.NewGuid();
            // A unique temp path with the backup extension, so runs do not overwrite each other.
            string rutaRespaldo = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ourtbackup");

            // A logo whose extension the restore does not take (.tif) must not spoil the backup.
            string logo = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".tif");
            File.WriteAllBytes(logo, new byte[] { 1, 2, 3 });

            ConfiguracionTests.GuardarComoLaVista(new ConfiguracionTaller { NombreTaller = nombre, RutaLogo = logo });
            DatabaseService.GuardarCliente(new ClienteRegistro { Nombre = antes, Telefono = antes });
            RespaldoService.CrearRespaldo(rutaRespaldo);

            // Both the settings and the data change after the backup, so the restore has something
            // to undo.
            ConfiguracionTests.GuardarComoLaVista(new ConfiguracionTaller { NombreTaller = "Otro " + Guid.NewGuid() });
            DatabaseService.GuardarCliente(new ClienteRegistro { Nombre = despues, Telefono = despues });

            // The file is checked as a valid backup before it is restored.
            Assert.True(RespaldoService.EsRespaldoValido(rutaRespaldo));
            ResultadoRestauracion resultado = RespaldoService.RestaurarRespaldo(rutaRespaldo);

            Assert.Equal(nombre, ConfiguracionService.ObtenerNombreTaller());
            Assert.NotNull(DatabaseService.ObtenerClientePorTelefono(antes));
            Assert.Null(DatabaseService.ObtenerClientePorTelefono(despues));
            // The restore returns the path of the emergency copy it made, and that file must
            // exist.
            Assert.True(File.Exists(resultado.RutaRespaldoEmergencia));
        }
    }
}
