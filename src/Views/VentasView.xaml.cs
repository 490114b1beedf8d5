using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using CalbeVio.Services;

namespace CalbeVio.Views
{
    /// <summary>
    /// The defaults here match the values ConfiguracionService falls back to for currency,
    /// language, date format and phone prefix.
    /// </summary>
    public class ConfiguracionTallerTicket
    {
        public string NombreTaller { get; set; } = "";
        public string WhatsApp { get; set; } = "";
        public string Telefono { get; set; } = "";
        public string Correo { get; set; } = "";
        public string Direccion { get; set; } = "";
        public string Moneda { get; set; } = "MXN";
        public string Idioma { get; set; } = "es";
        public string FormatoFecha { get; set; } = "dd/MM/yyyy";
        public string PrefijoPais { get; set; } = "52";
        public string RutaLogo { get; set; } = "";
        public bool MostrarLogoTicket { get; set; } = true;
        public string TamanoTicket { get; set; } = "80";
        public string PoliticasGarantia { get; set; } = "";
        public string CondicionesRecepcion { get; set; } = "";
        public string MensajeTicket { get; set; } = "";
    }

    public partial class VentasView : UserControl
    {
        public VentasView()
        {
            InitializeComponent();
            CargarVentas();
        }

        /// <summary>
        /// Totals are formatted before ItemsSource is set, so the grid binds to TotalMostrar
        /// already filled in. The empty-list message and the grid share row 1 and are toggled
        /// together.
        /// </summary>
        private void CargarVentas()
        {
            try
            {
                List<VentaRegistro> ventas = DatabaseService.ObtenerVentas();

                foreach (VentaRegistro venta in ventas)
                {
                    venta.TotalMostrar = FormatearDinero(venta.Total);
                }

                DgVentas.ItemsSource = ventas;
                TxtSinVentas.Visibility = ventas.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                DgVentas.ItemsSource = null;
                TxtSinVentas.Visibility = Visibility.Visible;

                MessageBox.Show(
                    "No fue posible cargar las ventas.\n\n" + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void BtnNuevaVenta_Click(object sender, RoutedEventArgs e)
        {
            AbrirNuevaVenta();
        }

        public void AbrirNuevaVenta()
        {
            try
            {
                NuevaVentaView nuevaVentaView = new NuevaVentaView();
                // The handler must be attached before the form is shown. Without it the form has
                // no way back to the list.
                nuevaVentaView.VolverSolicitado += NuevaVenta_VolverSolicitado;

                MostrarVistaInterna(nuevaVentaView);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "No fue posible abrir la nueva venta.\n\n" + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void NuevaVenta_VolverSolicitado(object sender, EventArgs e)
        {
            VolverAlListado();
        }

        /// <summary>
        /// The list and the form occupy the same cell, so one is collapsed while the other is
        /// visible.
        /// </summary>
        private void MostrarVistaInterna(UserControl vista)
        {
            ListadoVentas.Visibility = Visibility.Collapsed;

            FormularioVentas.Content = vista;
            FormularioVentas.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Dropping the Content releases the form instance. Reloading afterwards makes a sale
        /// recorded in the form appear in the list.
        /// </summary>
        private void VolverAlListado()
        {
            FormularioVentas.Content = null;
            FormularioVentas.Visibility = Visibility.Collapsed;

            ListadoVentas.Visibility = Visibility.Visible;

            CargarVentas();
        }

        public void RecargarVentas()
        {
            CargarVentas();
        }

        /// <summary>
        /// Each call goes through ConfiguracionService.ObtenerMoneda, which reads the settings file
        /// again, so a list of N sales reads it N times. The code is trimmed and upper-cased here
        /// so " usd" matches "USD". The amount uses the current culture's separators in every
        /// branch. Under en-US, 1234.5 in MXN gives "$1,234.50 MXN".
        /// </summary>
        private string FormatearDinero(decimal cantidad)
        {
            string moneda = ConfiguracionService.ObtenerMoneda();

            if (string.IsNullOrWhiteSpace(moneda))
            {
                moneda = "MXN";
            }

            moneda = moneda.Trim().ToUpperInvariant();

            switch (moneda)
            {
                case "MXN":
                    return "$" + cantidad.ToString("N2") + " MXN";

                case "USD":
                    return "US$" + cantidad.ToString("N2");

                case "EUR":
                    return "€" + cantidad.ToString("N2");

                case "BRL":
                    return "R$" + cantidad.ToString("N2");

                // COP and CLP are shown with no decimals. Under en-US, 1234.4 gives "$1,234 COP".
                case "COP":
                    return "$" + cantidad.ToString("N0") + " COP";

                case "ARS":
                    return "$" + cantidad.ToString("N2") + " ARS";

                case "CLP":
                    return "$" + cantidad.ToString("N0") + " CLP";

                case "PEN":
                    return "S/ " + cantidad.ToString("N2");

                case "GTQ":
                    return "Q " + cantidad.ToString("N2");

                case "DOP":
                    return "RD$" + cantidad.ToString("N2");

                // An unlisted code keeps its normalized text as the suffix. Under en-US, "jpy"
                // with 10 gives "10.00 JPY".
                default:
                    return cantidad.ToString("N2", CultureInfo.CurrentCulture) + " " + moneda;
            }
        }
    }
}

namespace CalbeVio.Services
{
    using System.IO;
    using System.Text.Json;
    using CalbeVio.Views;

    public static class ConfiguracionService
    {
        private static readonly string CarpetaConfiguracion =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CalbeVio");

        private static readonly string ArchivoConfiguracion =
            Path.Combine(CarpetaConfiguracion, "configuracion_taller.json");

        /// <summary>
        /// A missing file, unreadable file or invalid JSON all yield the defaults, so callers never
        /// see an exception from here. A file containing just "null" deserializes to null and also
        /// falls back to the defaults.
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

            return configuracion.Moneda.Trim().ToUpperInvariant();
        }

        public static string ObtenerIdioma()
        {
            ConfiguracionTaller configuracion = ObtenerConfiguracion();

            if (string.IsNullOrWhiteSpace(configuracion.Idioma))
            {
                return "es";
            }

            return configuracion.Idioma.Trim().ToLowerInvariant();
        }

        public static string ObtenerFormatoFecha()
        {
            ConfiguracionTaller configuracion = ObtenerConfiguracion();

            if (string.IsNullOrWhiteSpace(configuracion.FormatoFecha))
            {
                return "dd/MM/yyyy";
            }

            // The format is returned untrimmed, unlike the other settings.
            return configuracion.FormatoFecha;
        }

        public static string ObtenerPrefijoPais()
        {
            ConfiguracionTaller configuracion = ObtenerConfiguracion();

            if (string.IsNullOrWhiteSpace(configuracion.PrefijoPais))
            {
                return "52";
            }

            return configuracion.PrefijoPais.Trim();
        }

        /// <summary>
        /// With no file the defaults supply "Mi Taller". This other fallback applies only when a
        /// stored name is blank.
        /// </summary>
        public static string ObtenerNombreTaller()
        {
            ConfiguracionTaller configuracion = ObtenerConfiguracion();

            if (string.IsNullOrWhiteSpace(configuracion.NombreTaller))
            {
                return "GARTERIA TALLER";
            }

            return configuracion.NombreTaller.Trim();
        }

        /// <summary>
        /// The check is case-sensitive, so "EN" or " en" is stored as "es".
        /// </summary>
        public static void GuardarIdioma(string idioma)
        {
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

            // The folder may not exist before the first save, and WriteAllText does not create it.
            // This call does nothing when the folder is already there.
            Directory.CreateDirectory(CarpetaConfiguracion);

            JsonSerializerOptions opciones = new JsonSerializerOptions
            {
                WriteIndented = true
            };

            string json = JsonSerializer.Serialize(configuracion, opciones);
            File.WriteAllText(ArchivoConfiguracion, json);
        }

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
