/*
 * Edits an existing repair order: it loads the record into the form, locks fields by role, keeps
 * the balance box in step with total and advance, and saves through
 * DatabaseService.ActualizarReparacion. The advance payment is read-only here. For employees, as
 * reported by SesionUsuarioService.EsEmpleado, the total, promised date and warranty are locked as
 * well, and the save handler repeats these rules by taking those values from the stored record
 * instead of the form. A successful update raises ReparacionActualizada and then VolverSolicitado;
 * all messages are in Spanish.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CalbeVio.Services;

namespace CalbeVio.Views
{
    public partial class EditarReparacionView : UserControl
    {
        /// <summary>
        /// The record being edited. It is changed in place before the database call, so the caller
        /// sees the form values even when the update fails.
        /// </summary>
        private readonly ReparacionRegistro reparacion;

        public event EventHandler VolverSolicitado;
        public event EventHandler ReparacionActualizada;

        /// <summary>
        /// Loading comes before locking, so the advance and total boxes are filled before they
        /// become read-only.
        /// </summary>
        public EditarReparacionView(ReparacionRegistro reparacion)
        {
            InitializeComponent();
            this.reparacion = reparacion;
            CargarDatos();
            AplicarPermisosEdicion();
        }

        private void AplicarPermisosEdicion()
        {
            // El anticipo solo se puede registrar a través de cobros independientes.
            TxtAnticipo.IsReadOnly = true;
            TxtAnticipo.ToolTip = "Para registrar otro pago se necesita un cobro independiente.";

            // Los empleados no pueden modificar la fecha prometida ni la garantía.
            if (SesionUsuarioService.EsEmpleado())
            {
                // These locks act only on the form; the save handler applies the same role check
                // again when it builds the values it stores.
                TxtTotal.IsReadOnly = true;
                DpFechaPrometida.IsEnabled = false;
                CmbGarantia.IsEnabled = false;
                TxtTotal.ToolTip = "Solo Administrador o Encargado pueden cambiar el total.";
            }
        }

        private void CargarDatos()
        {
            LblFolio.Text = reparacion.Folio;

            TxtCliente.Text = reparacion.Cliente;
            TxtTelefono.Text = reparacion.Telefono;
            TxtCorreo.Text = reparacion.Correo;
            TxtMarca.Text = reparacion.Marca;
            TxtModelo.Text = reparacion.Modelo;
            TxtColor.Text = reparacion.Color;
            TxtImei.Text = reparacion.IMEI;
            TxtSerial.Text = reparacion.Serial;
            TxtPin.Text = reparacion.PinPassword;
            TxtProblema.Text = reparacion.Problema;
            TxtDiagnostico.Text = reparacion.Diagnostico;

            // Estado and Garantia are matched on each item's Tag rather than its displayed text,
            // ignoring case and accents; an unmatched value selects the first item.
            SeleccionarComboPorTag(CmbEstado, reparacion.Estado);
            SeleccionarComboPorTag(CmbGarantia, reparacion.Garantia);

            // The picker is filled only when the stored value is exactly in yyyy-MM-dd form;
            // otherwise it stays empty.
            if (!string.IsNullOrWhiteSpace(reparacion.FechaPrometida))
            {
                if (DateTime.TryParseExact(
                    reparacion.FechaPrometida,
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out DateTime fecha))
                {
                    DpFechaPrometida.SelectedDate = fecha;
                }
            }

            TxtTotal.Text = reparacion.Total.ToString("0.00", CultureInfo.InvariantCulture);
            TxtAnticipo.Text = reparacion.Anticipo.ToString("0.00", CultureInfo.InvariantCulture);
            TxtSaldo.Text = reparacion.Saldo.ToString("0.00", CultureInfo.InvariantCulture);
            TxtNotas.Text = reparacion.Notas;
        }

        /// <summary>
        /// Recalculates the balance as total minus advance, clamped at zero. For example, 500 and
        /// 200 give "300.00", while 500 and 650 give "0.00".
        /// </summary>
        private void Importe_TextChanged(object sender, TextChangedEventArgs e)
        {
            // TextChanged can fire while InitializeComponent is still building the form, before
            // every named field is set.
            if (TxtTotal == null || TxtAnticipo == null || TxtSaldo == null)
            {
                return;
            }

            decimal total = ObtenerDecimal(TxtTotal.Text);
            decimal anticipo = ObtenerDecimal(TxtAnticipo.Text);
            decimal saldo = total - anticipo;

            if (saldo < 0)
            {
                saldo = 0;
            }

            TxtSaldo.Text = saldo.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private void BtnGuardarCambios_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarFormulario())
            {
                return;
            }

            try
            {
                // Employees cannot change the total, so the stored total is used for them. The
                // advance always comes from the record, so text in its read-only box never counts.
                decimal total = SesionUsuarioService.EsEmpleado()
                    ? reparacion.Total
                    : ObtenerDecimal(TxtTotal.Text);
                decimal anticipo = reparacion.Anticipo;
                // The balance is recalculated here instead of being read from TxtSaldo.
                decimal saldo = total - anticipo;

                if (saldo < 0)
                {
                    saldo = 0;
                }

                reparacion.Cliente = TxtCliente.Text.Trim();
                reparacion.Telefono = TxtTelefono.Text.Trim();
                reparacion.Correo = TxtCorreo.Text.Trim();
                reparacion.Marca = TxtMarca.Text.Trim();
                reparacion.Modelo = TxtModelo.Text.Trim();
                reparacion.Color = TxtColor.Text.Trim();
                reparacion.IMEI = TxtImei.Text.Trim();
                reparacion.Serial = TxtSerial.Text.Trim();
                reparacion.PinPassword = TxtPin.Text.Trim();
                reparacion.Problema = TxtProblema.Text.Trim();
                reparacion.Diagnostico = TxtDiagnostico.Text.Trim();
                reparacion.Estado = ObtenerTagCombo(CmbEstado);

                // An empty status tag becomes "Recibido".
                if (string.IsNullOrWhiteSpace(reparacion.Estado))
                {
                    reparacion.Estado = "Recibido";
                }

                // Empleados no pueden cambiar la garantía.
                if (!SesionUsuarioService.EsEmpleado())
                {
                    reparacion.Garantia = ObtenerTagCombo(CmbGarantia);
                }
                // This default applies to employees too, so a stored blank warranty is saved as
                // "Sin garantía".
                if (string.IsNullOrWhiteSpace(reparacion.Garantia))
                {
                    reparacion.Garantia = "Sin garantía";
                }

                // Empleados no pueden cambiar la fecha prometida.
                if (!SesionUsuarioService.EsEmpleado())
                {
                    // For a non-employee, a cleared picker stores an empty string.
                    reparacion.FechaPrometida = DpFechaPrometida.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
                }
                reparacion.Total = total;
                reparacion.Anticipo = anticipo;
                reparacion.Saldo = saldo;
                reparacion.Notas = TxtNotas.Text.Trim();

                // A false result is reported as the repair not being found; exceptions fall
                // through to the catch block.
                bool actualizado = DatabaseService.ActualizarReparacion(reparacion);

                if (!actualizado)
                {
                    MessageBox.Show(
                        "No se encontró la reparación que intentas actualizar.",
                        "CALBEVIO",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                    return;
                }

                MessageBox.Show(
                    "La reparación se actualizó correctamente.",
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );

                ReparacionActualizada?.Invoke(this, EventArgs.Empty);
                VolverSolicitado?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "No fue posible actualizar la reparación.\n\n" + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        private void BtnVolver_Click(object sender, RoutedEventArgs e)
        {
            VolverSolicitado?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Stops at the first failed check. Client, phone, brand, model and problem must not be
        /// blank. An amount that does not parse counts as 0, so it passes the sign checks.
        /// </summary>
        private bool ValidarFormulario()
        {
            if (string.IsNullOrWhiteSpace(TxtCliente.Text))
            {
                MostrarAdvertencia("Ingresa el nombre del cliente.", TxtCliente);
                return false;
            }

            if (string.IsNullOrWhiteSpace(TxtTelefono.Text))
            {
                MostrarAdvertencia("Ingresa el teléfono del cliente.", TxtTelefono);
                return false;
            }

            if (string.IsNullOrWhiteSpace(TxtMarca.Text))
            {
                MostrarAdvertencia("Ingresa la marca del equipo.", TxtMarca);
                return false;
            }

            if (string.IsNullOrWhiteSpace(TxtModelo.Text))
            {
                MostrarAdvertencia("Ingresa el modelo del equipo.", TxtModelo);
                return false;
            }

            if (string.IsNullOrWhiteSpace(TxtProblema.Text))
            {
                MostrarAdvertencia("Describe el problema reportado por el cliente.", TxtProblema);
                return false;
            }

            decimal total = ObtenerDecimal(TxtTotal.Text);
            decimal anticipo = ObtenerDecimal(TxtAnticipo.Text);

            if (total < 0)
            {
                MostrarAdvertencia("El total no puede ser negativo.", TxtTotal);
                return false;
            }

            if (anticipo < 0)
            {
                MostrarAdvertencia("El anticipo no puede ser negativo.", TxtAnticipo);
                return false;
            }

            // For example, an advance of 300 against a total of 250 is rejected. For employees,
            // the total checked here is the locked value that was loaded into the box.
            if (anticipo > total)
            {
                MostrarAdvertencia("El anticipo no puede ser mayor al total.", TxtAnticipo);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Unlike the product view, focus is moved without selecting the text.
        /// </summary>
        private void MostrarAdvertencia(string mensaje, Control control)
        {
            MessageBox.Show(
                mensaje,
                "CALBEVIO",
                MessageBoxButton.OK,
                MessageBoxImage.Warning
            );

            control.Focus();
        }

        /// <summary>
        /// Tries the current culture and then the invariant culture, each only with valid thousands
        /// separators. There is no comma-to-dot retry, so blank or unreadable text gives 0.
        /// </summary>
        private decimal ObtenerDecimal(string valor)
        {
            if (decimal.TryParse(valor, NumberStyles.Any, CultureInfo.CurrentCulture, out decimal resultadoLocal) &&
                MonedaService.SeparadoresDeMilesValidos(valor, CultureInfo.CurrentCulture))
            {
                return resultadoLocal;
            }

            if (decimal.TryParse(valor, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal resultadoInvariant) &&
                MonedaService.SeparadoresDeMilesValidos(valor, CultureInfo.InvariantCulture))
            {
                return resultadoInvariant;
            }

            return 0;
        }

        /// <summary>
        /// Returns the selected item's Tag as text, or "" when there is no selection or no Tag.
        /// </summary>
        private string ObtenerTagCombo(ComboBox combo)
        {
            if (combo.SelectedItem is ComboBoxItem item)
            {
                return item.Tag?.ToString() ?? "";
            }

            return "";
        }

        /// <summary>
        /// A null combo is ignored. When no Tag matches, the first item is selected, so a combo
        /// that has items never stays without a selection.
        /// </summary>
        private void SeleccionarComboPorTag(ComboBox combo, string valor)
        {
            if (combo == null)
            {
                return;
            }

            foreach (var item in combo.Items)
            {
                if (item is ComboBoxItem comboItem)
                {
                    string tag = comboItem.Tag?.ToString() ?? "";

                    if (string.Equals(
                            NormalizarTexto(tag),
                            NormalizarTexto(valor),
                            StringComparison.OrdinalIgnoreCase))
                    {
                        combo.SelectedItem = comboItem;
                        return;
                    }
                }
            }

            if (combo.Items.Count > 0)
            {
                combo.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Trims, lowercases, and then strips acute accents from the five vowels, so "Sin Garantía"
        /// becomes "sin garantia". Uppercase accented vowels are handled because lowercasing runs
        /// first; other marks such as ñ or ü are kept. Blank input gives "".
        /// </summary>
        private string NormalizarTexto(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return "";
            }

            return valor
                .Trim()
                .ToLowerInvariant()
                .Replace("á", "a")
                .Replace("é", "e")
                .Replace("í", "i")
                .Replace("ó", "o")
                .Replace("ú", "u");
        }
    }
}
