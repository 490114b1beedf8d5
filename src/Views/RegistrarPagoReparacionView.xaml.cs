/*
 * Records a payment against one repair. It shows the repair's folio, client and outstanding
 * balance, then sends the parsed amount and chosen payment method to
 * DatabaseService.RegistrarPagoReparacion. Only the repair id is kept from the constructor, so the
 * shown balance is never refreshed and the amount is not compared with it here. Success and the
 * back button both raise VolverSolicitado, while failures keep the view open.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CalbeVio.Services;

namespace CalbeVio.Views
{
    public partial class RegistrarPagoReparacionView : UserControl
    {
        /// <summary>
        /// Set once in the constructor; it is the only link to the repair used when saving.
        /// </summary>
        private readonly long reparacionId;

        public event EventHandler? VolverSolicitado;

        public RegistrarPagoReparacionView(ReparacionRegistro reparacion)
        {
            InitializeComponent();

            reparacionId = reparacion.Id;
            LblFolio.Text = $"{reparacion.Folio}  •  {reparacion.Cliente}";
            // "N2" in the current culture gives two decimals with group separators; a balance of
            // 1234.5 shows as "1,234.50" under en-US.
            LblSaldo.Text = reparacion.Saldo.ToString("N2", CultureInfo.CurrentCulture);
        }

        private void BtnVolver_Click(object sender, RoutedEventArgs e)
        {
            VolverSolicitado?.Invoke(this, EventArgs.Empty);
        }

        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            var textoMonto = TxtMonto.Text.Trim();

            // Parses with the current culture first, then the invariant culture, each only when its
            // thousands separators stand before groups of three digits.
            // NumberStyles.Number accepts a sign, so zero and negative amounts reach the database
            // call, and whatever rules it enforces show up through the catch.
            if (!(decimal.TryParse(textoMonto, NumberStyles.Number, CultureInfo.CurrentCulture, out var monto) &&
                  MonedaService.SeparadoresDeMilesValidos(textoMonto, CultureInfo.CurrentCulture)) &&
                !(decimal.TryParse(textoMonto, NumberStyles.Number, CultureInfo.InvariantCulture, out monto) &&
                  MonedaService.SeparadoresDeMilesValidos(textoMonto, CultureInfo.InvariantCulture)))
            {
                MessageBox.Show(
                    "Introduce un importe válido.",
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // The payment method is the selected item's Tag, not its visible text; with no
            // selection or no Tag an empty string is sent.
            var metodoPago = (CmbMetodoPago.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";

            try
            {
                // The button is disabled during the database call so a second click cannot
                // register the payment twice; finally re-enables it on both success and failure.
                BtnGuardar.IsEnabled = false;

                DatabaseService.RegistrarPagoReparacion(
                    reparacionId,
                    monto,
                    metodoPago);

                MessageBox.Show(
                    "Pago registrado correctamente.",
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                VolverSolicitado?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // The exception's own message is shown unchanged as a warning, so rules enforced
                // by RegistrarPagoReparacion reach the user in its own words.
                MessageBox.Show(
                    ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                BtnGuardar.IsEnabled = true;
            }
        }
    }
}
