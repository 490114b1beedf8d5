/*
 * Reads and writes the workshop settings as one JSON file under the user's local application data
 * folder. ObtenerConfiguracion loads the file again on every call, with no cache, so an edit to
 * the file shows up at the next read. Each Obtener* getter calls it and applies its own fallback
 * when the stored value is blank. Reading never throws: a missing, unreadable or null file gives a
 * fresh default set. GuardarIdioma is the only method here that writes, and it rewrites the whole
 * file with only the language changed.
 */
using System;
using System.IO;
using System.Text.Json;
using CalbeVio.Views;

namespace CalbeVio.Services
{
    public static class ConfiguracionService
    {
        /// <summary>
        /// The folder is created only when saving, so reads can run before it exists.
        /// </summary>
        private static readonly string CarpetaConfiguracion =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CalbeVio");

        private static readonly string ArchivoConfiguracion =
            Path.Combine(CarpetaConfiguracion, "configuracion_taller.json");

        /// <summary>
        /// Returns a new object on each call, so changing it stores nothing until it is serialized
        /// again. Any exception from reading or parsing, such as malformed JSON, is swallowed and
        /// the defaults are returned.
        /// </summary>
        public static ConfiguracionTaller ObtenerConfiguracion()
        {
            try
            {
                if (!File.Exists(ArchivoConfiguracion))
                {
                    return CrearPredeterminada();
                }

                string json = File.ReadAllText(ArchivoConfiguracion);

                // A file holding the JSON literal null deserializes to null, which also falls back
                // to the defaults. Properties absent from the JSON keep the initializer values of
                // ConfiguracionTaller.
                return JsonSerializer.Deserialize<ConfiguracionTaller>(json)
                    ?? CrearPredeterminada();
            }
            catch
            {
                return CrearPredeterminada();
            }
        }

        public static string ObtenerMoneda()
        {
            ConfiguracionTaller configuracion = ObtenerConfiguracion();

            if (string.IsNullOrWhiteSpace(configuracion.Moneda))
            {
                return "MXN";
            }

            // Normalized to upper case, so " usd " comes back as "USD".
            return configuracion.Moneda.Trim().ToUpperInvariant();
        }

        public static string ObtenerIdioma()
        {
            ConfiguracionTaller configuracion = ObtenerConfiguracion();

            if (string.IsNullOrWhiteSpace(configuracion.Idioma))
            {
                return "es";
            }

            // Lowercased so that case-sensitive checks such as ObtenerTexto's switch match: "EN"
            // becomes "en".
            return configuracion.Idioma.Trim().ToLowerInvariant();
        }

        public static string ObtenerFormatoFecha()
        {
            ConfiguracionTaller configuracion = ObtenerConfiguracion();

            if (string.IsNullOrWhiteSpace(configuracion.FormatoFecha))
            {
                return "dd/MM/yyyy";
            }

            // Returned untrimmed and unchecked; a pattern .NET cannot format is left to the
            // caller, as FormatearFecha handles it.
            return configuracion.FormatoFecha;
        }

        public static string ObtenerPrefijoPais()
        {
            ConfiguracionTaller configuracion = ObtenerConfiguracion();

            if (string.IsNullOrWhiteSpace(configuracion.PrefijoPais))
            {
                return "52";
            }

            // Only trimmed; any symbols inside are kept as written.
            return configuracion.PrefijoPais.Trim();
        }

        public static string ObtenerNombreTaller()
        {
            ConfiguracionTaller configuracion = ObtenerConfiguracion();

            if (string.IsNullOrWhiteSpace(configuracion.NombreTaller))
            {
                return "GARTERIA TALLER";
            }

            return configuracion.NombreTaller.Trim();
        }

        public static void GuardarIdioma(string idioma)
        {
            // The comparison is case-sensitive, so "EN", null or any other code is stored as "es".
            if (idioma != "es" && idioma != "en" && idioma != "pt")
            {
                idioma = "es";
            }

            // Loading the current settings first keeps every other field when the whole file is
            // rewritten. A file that exists but cannot be read throws here, so it is not
            // replaced by the defaults.
            ConfiguracionTaller configuracion = File.Exists(ArchivoConfiguracion)
                ? JsonSerializer.Deserialize<ConfiguracionTaller>(File.ReadAllText(ArchivoConfiguracion)) ?? CrearPredeterminada()
                : CrearPredeterminada();
            configuracion.Idioma = idioma;

            // Creates the folder on the first save and does nothing when it already exists.
            Directory.CreateDirectory(CarpetaConfiguracion);

            JsonSerializerOptions opciones = new JsonSerializerOptions
            {
                WriteIndented = true
            };

            string json = JsonSerializer.Serialize(configuracion, opciones);
            // The whole file is replaced with indented JSON holding every property, not only
            // Idioma.
            File.WriteAllText(ArchivoConfiguracion, json);
        }

        /// <summary>
        /// Used both for a missing file and for any read failure, so these are the values a first
        /// run shows.
        /// </summary>
        private static ConfiguracionTaller CrearPredeterminada()
        {
            return new ConfiguracionTaller
            {
                NombreTaller = "Mi Taller",
                Idioma = "es",
                Moneda = "MXN",
                FormatoFecha = "dd/MM/yyyy",
                PrefijoPais = "52",
                TamanoTicket = "80",
                GarantiaPredeterminada = "30",
                MostrarLogoTicket = true,
                PoliticasGarantia = "La garantía aplica únicamente sobre la reparación realizada y las piezas instaladas por el taller.",
                CondicionesRecepcion = "El cliente declara haber entregado el equipo en las condiciones descritas en la orden de servicio.",
                MensajeTicket = "Gracias por confiar en nuestro taller. Conserve este ticket para recoger su equipo."
            };
        }
    }
}
