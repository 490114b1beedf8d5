/*
 * Drives the form for registering a new repair. It keeps the balance field in step with the total
 * and the advance payment as they are typed. On save, it validates the form, takes the next folio
 * and builds a ReparacionRegistro. When the form is hosted in MainWindow, it checks whether
 * reception photos already exist for that folio; if they are missing, it hands the record to
 * CrearReparacionManualWindow and leaves. Otherwise it stores the repair, with or without
 * recording the advance payment depending on the state, and replaces its own content with a ticket
 * view. VolverSolicitado tells the host to leave this screen.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using CalbeVio.Services;

namespace CalbeVio.Views
{
    public partial class NuevaReparacionView : UserControl
    {
        /// <summary>
        /// Payment methods that require a second reception capture. Accented and unaccented card
        /// spellings are both listed, and the set ignores case.
        /// </summary>
        internal static readonly HashSet<string> MetodosCaptura2 = new(StringComparer.OrdinalIgnoreCase)
        {
            "Transferencia",
            "Tarjeta débito",
            "Tarjeta crédito",
            "Tarjeta debito",
            "Tarjeta credito"
        };

        /// <summary>
        /// Raised by the back button, after the photo dialog reports a created folio, and when the
        /// ticket view asks to go back.
        /// </summary>
        public event EventHandler VolverSolicitado;

        public NuevaReparacionView()
        {
            InitializeComponent();

            // Both boxes feed the balance, so a change in either one recalculates it on every
            // edit.
            TxtTotal.TextChanged += CalcularSaldo;
            TxtAnticipo.TextChanged += CalcularSaldo;
        }

        /// <summary>
        /// The balance is total minus advance payment, clamped at zero. A total of 500 with 200
        /// paid shows 300.00; with 600 paid it shows 0.00.
        /// </summary>
        private void CalcularSaldo(object sender, TextChangedEventArgs e)
        {
            decimal total = ObtenerDecimal(TxtTotal.Text);
            decimal anticipo = ObtenerDecimal(TxtAnticipo.Text);

            decimal saldo = total - anticipo;

            if (saldo < 0)
            {
                saldo = 0;
            }

            // The "0.00" format uses the current culture, so a comma-decimal locale shows
            // "300,00".
            TxtSaldo.Text = saldo.ToString("0.00");
        }

        /// <summary>
        /// The current culture is tried first, then the invariant culture. Each result is accepted
        /// only if its thousands separators pass MonedaService.SeparadoresDeMilesValidos for that
        /// culture.
        /// </summary>
        private decimal ObtenerDecimal(string valor)
        {
            // NumberStyles.Any admits a leading sign, so negative amounts get through here and are
            // rejected later by ValidarFormulario.
            if (decimal.TryParse(valor, NumberStyles.Any,
                CultureInfo.CurrentCulture, out decimal resultado) &&
                MonedaService.SeparadoresDeMilesValidos(valor, CultureInfo.CurrentCulture))
            {
                return resultado;
            }

            if (decimal.TryParse(valor, NumberStyles.Any,
                CultureInfo.InvariantCulture, out resultado) &&
                MonedaService.SeparadoresDeMilesValidos(valor, CultureInfo.InvariantCulture))
            {
                return resultado;
            }

            // Blank or unreadable text counts as 0. An empty advance payment therefore means no
            // payment, and an unreadable total is not reported as an error.
            return 0;
        }

        private void BtnVolver_Click(object sender, RoutedEventArgs e)
        {
            VolverSolicitado?.Invoke(this, EventArgs.Empty);
        }

        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarFormulario())
            {
                return;
            }

            try
            {
                // The folio is taken before anything is saved. The same value is used for the
                // evidence lookup, the photo dialog, the record and the ticket.
                string folio = DatabaseService.ObtenerSiguienteFolio();

                string marca = ObtenerContenidoCombo(CmbMarca);
                string estado = ObtenerContenidoCombo(CmbEstado);

                if (string.IsNullOrWhiteSpace(estado))
                {
                    estado = "Recibido";
                }

                string garantia = ObtenerContenidoCombo(CmbGarantia);

                if (string.IsNullOrWhiteSpace(garantia))
                {
                    garantia = "Sin garantía";
                }

                // The amounts are parsed again from the text boxes rather than read from TxtSaldo,
                // and the clamped balance is written back so the screen matches what is stored.
                decimal total = ObtenerDecimal(TxtTotal.Text);
                decimal anticipo = ObtenerDecimal(TxtAnticipo.Text);
                decimal saldo = total - anticipo;

                if (saldo < 0)
                {
                    saldo = 0;
                }

                TxtSaldo.Text = saldo.ToString("0.00");

                // Dates are stored as "yyyy-MM-dd HH:mm:ss" strings. A promised date that was not
                // chosen is stored as an empty string.
                var reparacion = new ReparacionRegistro
                {
                    Folio = folio,
                    FechaRecepcion = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    Cliente = TxtCliente.Text.Trim(),
                    Telefono = TxtTelefono.Text.Trim(),
                    Correo = TxtCorreo.Text.Trim(),
                    Marca = marca,
                    Modelo = TxtModelo.Text.Trim(),
                    Color = TxtColor.Text.Trim(),
                    IMEI = TxtImei.Text.Trim(),
                    Serial = TxtSerial.Text.Trim(),
                    PinPassword = TxtPin.Text.Trim(),
                    Problema = TxtProblema.Text.Trim(),
                    Diagnostico = TxtDiagnostico.Text.Trim(),
                    Estado = estado,
                    FechaPrometida = DpFechaPrometida.SelectedDate?.ToString("yyyy-MM-dd") ?? "",
                    Garantia = garantia,
                    Total = total,
                    Anticipo = anticipo,
                    Saldo = saldo,
                    Notas = TxtNotas.Text.Trim(),
                    FechaCreacion = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };
                // The photo check runs only when the hosting window is MainWindow; in any other
                // host the repair goes straight to saving.
                var dashboardWindow = Window.GetWindow(this) as MainWindow;

                if (dashboardWindow != null)
                {
                    // The method for the capture rule comes from the item's Tag alone; an item
                    // without a Tag gives "" and never needs the second capture.
                    string metodo = (CmbMetodoPagoAnticipo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";

                    // The normalized form is lower-cased with accents removed. "Tarjeta Débito"
                    // becomes "tarjeta debito", which matches the set because the set ignores
                    // case.
                    string metodoNormalizado = (metodo ?? "")
                        .Trim()
                        .ToLowerInvariant()
                        .Replace("á", "a")
                        .Replace("é", "e")
                        .Replace("í", "i")
                        .Replace("ó", "o")
                        .Replace("ú", "u");

                    bool necesitaCaptura2 = false;

                    try
                    {
                        necesitaCaptura2 = MetodosCaptura2.Contains(metodo) || MetodosCaptura2.Contains(metodoNormalizado);
                    }
                    catch
                    {
                        necesitaCaptura2 = false;
                    }

                    // This looks up evidence already stored under the new folio, which has not
                    // been saved as a repair yet.
                    var evidenciasRecepcion = DatabaseService.ObtenerEvidenciasPorReparacion(folio);

                    // A reception photo counts only if its type matches Recepcion, it has a path,
                    // and the file exists on disk. A record whose file has been deleted counts as
                    // missing.
                    int cantidadCaptura1 = evidenciasRecepcion?.Count(x =>
                        x != null &&
                        string.Equals(
                            (x.Tipo ?? "").Trim(),
                            TipoEvidenciaService.Recepcion,
                            StringComparison.OrdinalIgnoreCase) &&
                        !(x.Tipo ?? "").Trim().Equals(
                            TipoEvidenciaService.RecepcionCaptura2,
                            StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(x.RutaArchivo) &&
                        File.Exists(x.RutaArchivo.Trim())) ?? 0;

                    // Second captures are counted the same way, using the RecepcionCaptura2 type.
                    int cantidadCaptura2 = evidenciasRecepcion?.Count(x =>
                        x != null &&
                        string.Equals(
                            (x.Tipo ?? "").Trim(),
                            TipoEvidenciaService.RecepcionCaptura2,
                            StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(x.RutaArchivo) &&
                        File.Exists(x.RutaArchivo.Trim())) ?? 0;

                    // A missing reception photo always opens the dialog. A missing second capture
                    // opens it only for the methods in MetodosCaptura2. For example, a transfer
                    // with one reception photo and no second capture opens the dialog; a method
                    // outside the set with one reception photo is saved here.
                    if (cantidadCaptura1 == 0 || (necesitaCaptura2 && cantidadCaptura2 == 0))
                    {
                        // The dialog receives the prepared record, the folio and the Tag-based
                        // payment method. Whether the repair got created is judged only from what
                        // it reports back.
                        var crearManual = new CrearReparacionManualWindow(reparacion)
                        {
                            Owner = dashboardWindow,
                            Title = $"Fotos pendientes de {folio}",
                            FolioIntentoExterno = folio,
                            MetodoPagoAnticipo = metodo
                        };

                        // IniciarMostrarFormularioRecepcion is paired with
                        // FinalizarMostrarFormularioRecepcion on both exit paths below, so the
                        // host is always told that the dialog has ended.
                        dashboardWindow.IniciarMostrarFormularioRecepcion(this);

                        bool? dialogResult = crearManual.ShowDialog();

                        // Success needs both a true result and FolioCreado equal to this folio.
                        // Otherwise the form stays as it is, with its data, and nothing is saved
                        // here.
                        if (dialogResult != true || crearManual.FolioCreado != folio)
                        {
                            dashboardWindow.FinalizarMostrarFormularioRecepcion(this);
                            return;
                        }

                        dashboardWindow.FinalizarMostrarFormularioRecepcion(this);

                        // On success nothing is saved on this path either; the host is only asked
                        // to leave the form.
                        if (VolverSolicitado != null)
                        {
                            VolverSolicitado(this, EventArgs.Empty);
                        }

                        return;
                    }
                }

                // Unlike the capture rule, the method passed to the save falls back to the item's
                // Content when it has no Tag, and to "" when nothing is selected.
                ComboBoxItem itemMetodoRecepcion =
                    CmbMetodoPagoAnticipo.SelectedItem as ComboBoxItem;

                string metodoPagoRecepcion =
                    itemMetodoRecepcion?.Tag?.ToString() ??
                    itemMetodoRecepcion?.Content?.ToString() ??
                    "";

                // A quote with no answer is stored without the advance-payment record; every other
                // state goes through GuardarReparacionConAnticipo with the chosen method.
                if (string.Equals(estado?.Trim(), "Cotizado sin respuesta", StringComparison.OrdinalIgnoreCase))
                {
                    DatabaseService.GuardarReparacion(reparacion);
                    string equipo = string.Concat(marca, " ", TxtModelo.Text.Trim()).Trim();
                    TicketReparacionView ticket = new TicketReparacionView(
                        folio,
                        TxtCliente.Text.Trim(),
                        TxtTelefono.Text.Trim(),
                        equipo,
                        TxtImei.Text.Trim(),
                        TxtSerial.Text.Trim(),
                        TxtProblema.Text.Trim(),
                        estado,
                        garantia,
                        total.ToString("0.00"),
                        anticipo.ToString("0.00"),
                        saldo.ToString("0.00"));

                    ticket.VolverSolicitado += Ticket_VolverSolicitado;
                    // Replacing Content swaps the whole form for the ticket inside this same
                    // control. Its back request is forwarded through VolverSolicitado.
                    Content = ticket;
                }
                else
                {
                    DatabaseService.GuardarReparacionConAnticipo(
                        reparacion,
                        metodoPagoRecepcion);
                    string equipo = string.Concat(marca, " ", TxtModelo.Text.Trim()).Trim();
                    TicketReparacionView ticket = new TicketReparacionView(
                        folio,
                        TxtCliente.Text.Trim(),
                        TxtTelefono.Text.Trim(),
                        equipo,
                        TxtImei.Text.Trim(),
                        TxtSerial.Text.Trim(),
                        TxtProblema.Text.Trim(),
                        estado,
                        garantia,
                        total.ToString("0.00"),
                        anticipo.ToString("0.00"),
                        saldo.ToString("0.00"));

                    ticket.VolverSolicitado += Ticket_VolverSolicitado;
                    Content = ticket;
                }
            }
            catch (Exception ex)
            {
                // A failure anywhere in the folio lookup, the evidence check, the dialog or the
                // save lands here. The form keeps its entered data.
                MessageBox.Show(
                    "No fue posible guardar la reparación.\n\n" + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns the selected item's Content text, or "" when nothing is selected or the selected
        /// item is not a ComboBoxItem.
        /// </summary>
        private string ObtenerContenidoCombo(ComboBox combo)
        {
            if (combo.SelectedItem is ComboBoxItem item)
            {
                return item.Content?.ToString() ?? "";
            }

            return "";
        }

        private void Ticket_VolverSolicitado(object sender, EventArgs e)
        {
            VolverSolicitado?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The checks run in order and stop at the first failure. Each failure shows a warning and
        /// moves focus to the offending control.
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

            // Index 0 is rejected the same way as no selection, so the first brand entry never
            // counts as a chosen brand.
            if (CmbMarca.SelectedIndex <= 0)
            {
                MessageBox.Show(
                    "Selecciona la marca del equipo.",
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                CmbMarca.Focus();
                return false;
            }

            if (string.IsNullOrWhiteSpace(TxtModelo.Text))
            {
                MostrarAdvertencia("Ingresa el modelo del equipo.", TxtModelo);
                return false;
            }

            if (string.IsNullOrWhiteSpace(TxtProblema.Text))
            {
                MostrarAdvertencia(
                    "Describe el problema reportado por el cliente.",
                    TxtProblema);

                return false;
            }

            // Blank amounts read as 0 and pass. An advance payment above the total is refused, so
            // a total of 300 with 350 paid fails here before any balance is computed.
            decimal total = ObtenerDecimal(TxtTotal.Text);
            decimal anticipo = ObtenerDecimal(TxtAnticipo.Text);

            if (total < 0)
            {
                MessageBox.Show(
                    "El total no puede ser negativo.",
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                TxtTotal.Focus();
                return false;
            }

            if (anticipo < 0)
            {
                MessageBox.Show(
                    "El anticipo no puede ser negativo.",
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                TxtAnticipo.Focus();
                return false;
            }

            if (anticipo > total)
            {
                MessageBox.Show(
                    "El anticipo no puede ser mayor al total de la reparación.",
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                TxtAnticipo.Focus();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Shows the warning first and then focuses the control, so focus lands on it once the
        /// message box closes.
        /// </summary>
        private void MostrarAdvertencia(string mensaje, Control control)
        {
            MessageBox.Show(
                mensaje,
                "CALBEVIO",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            control.Focus();
        }
    }
}
