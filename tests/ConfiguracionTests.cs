/*
 * Checks that a settings file written the way the configuration view writes it is read back field
 * by field by ConfiguracionService. It then checks that saving only the language leaves the other
 * fields as they were.
 */
using System;
using System.IO;
using System.Text.Json;
using CalbeVio.Services;
using CalbeVio.Views;
using Xunit;

namespace CalbeVio.Tests
{
    public class ConfiguracionTests
    {
        /// <summary>
        /// Writes the settings file the way ConfiguracionView saves it (its save code lives only
        /// in the view).
        /// </summary>
        internal static void GuardarComoLaVista(ConfiguracionTaller configuracion)
        {
            // On this platform, LocalApplicationData follows XDG_DATA_HOME, which EntornoPruebas
            // points at the run's temporary folder, so this writes into that folder.
            string carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalbeVio");
            Directory.CreateDirectory(carpeta);

            // Default serializer options keep the property names as declared, which is the form
            // the service has to read.
            string json = JsonSerializer.Serialize(configuracion, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(Path.Combine(carpeta, "configuracion_taller.json"), json);
        }

        [Fact]
        public void LoQueGuardaLaVistaEsLoQueLeeElServicioYGuardarIdiomaConservaLoDemas()
        {
            string nombre = "Taller " + Guid.NewGuid();
            GuardarComoLaVista(new ConfiguracionTaller
            {
                NombreTaller = nombre,
                Idioma = "en",
                Moneda = "USD",
                FormatoFecha = "MM/dd/yyyy",
                PrefijoPais = "1"
            });

            Assert.Equal((nombre, "en", "USD", "MM/dd/yyyy", "1"), (
                ConfiguracionService.ObtenerNombreTaller(),
                ConfiguracionService.ObtenerIdioma(),
                ConfiguracionService.ObtenerMoneda(),
                ConfiguracionService.ObtenerFormatoFecha(),
                ConfiguracionService.ObtenerPrefijoPais()));

            // Only the language changes here, so the read that follows shows whether GuardarIdioma
            // kept the name, currency, date format and country prefix.
            ConfiguracionService.GuardarIdioma("pt");

            ConfiguracionTaller leida = ConfiguracionService.ObtenerConfiguracion();
            Assert.Equal(("pt", nombre, "USD", "MM/dd/yyyy", "1"),
                (leida.Idioma, leida.NombreTaller, leida.Moneda, leida.FormatoFecha, leida.PrefijoPais));
        }
    }
}
