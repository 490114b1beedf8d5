/*
 * Loads the sales list from DatabaseService into a grid, with each total turned into display text
 * for the configured currency. The control holds two panels and shows one at a time: the sales
 * listing, or a NuevaVentaView form hosted inside it. When the form raises VolverSolicitado, the
 * form is removed, the listing is shown again and the sales are reloaded. CargarVentas runs on
 * construction, on that return, and through RecargarVentas.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using CalbeVio.Services;

namespace CalbeVio.Views
{
    public partial class VentasView : UserControl
    {
        public VentasView()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because loading writes to DgVentas and
            // TxtSinVentas.
            CargarVentas();
        }

        private void CargarVentas()
        {
            try
            {
                List<VentaRegistro> ventas = DatabaseService.ObtenerVentas();

                foreach (VentaRegistro venta in ventas)
                {
                    // TotalMostrar is filled before the list is bound. The currency setting is
                    // read again for each sale.
                    venta.TotalMostrar = FormatearDinero(venta.Total);
                }

                DgVentas.ItemsSource = ventas;
                // An empty result shows the no-sales message instead of a blank grid.
                TxtSinVentas.Visibility = ventas.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                // On failure the grid is cleared, so rows from an earlier load do not stay visible
                // next to the error.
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

        private void MostrarVistaInterna(UserControl vista)
        {
            // Showing one panel always collapses the other.
            ListadoVentas.Visibility = Visibility.Collapsed;

            FormularioVentas.Content = vista;
            FormularioVentas.Visibility = Visibility.Visible;
        }

        private void VolverAlListado()
        {
            FormularioVentas.Content = null;
            FormularioVentas.Visibility = Visibility.Collapsed;

            ListadoVentas.Visibility = Visibility.Visible;

            // Reloads from the database so the listing reflects what the form changed.
            CargarVentas();
        }

        public void RecargarVentas()
        {
            CargarVentas();
        }

        private string FormatearDinero(decimal cantidad)
        {
            string moneda = ConfiguracionService.ObtenerMoneda();

            // A null or blank setting falls back to MXN.
            if (string.IsNullOrWhiteSpace(moneda))
            {
                moneda = "MXN";
            }

            // Normalising lets a setting such as " usd " match the USD case.
            moneda = moneda.Trim().ToUpperInvariant();

            switch (moneda)
            {
                case "MXN":
                    // N2 uses the current culture; under en-US, 1234.5 gives "$1,234.50 MXN".
                    return "$" + cantidad.ToString("N2") + " MXN";

                case "USD":
                    return "US$" + cantidad.ToString("N2");

                case "EUR":
                    return "€" + cantidad.ToString("N2");

                case "BRL":
                    return "R$" + cantidad.ToString("N2");

                case "COP":
                    // N0 shows no decimals; 1234.4 gives "$1,234 COP".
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

                default:
                    // Unlisted codes follow the amount; "cad" gives "1,234.50 CAD" under en-US.
                    return cantidad.ToString("N2", CultureInfo.CurrentCulture) + " " + moneda;
            }
        }
    }
}
