/*
 * Shows repair records in a WPF user control and swaps that list for one child view at a time: a
 * new-repair form, a ticket, the history, a payment screen or an editor. CargarReparaciones loads
 * every record from DatabaseService into todasLasReparaciones. AplicarFiltros then narrows that
 * cached list by search text, state and reception date, and binds the result to ListaReparaciones.
 * Actions on a selected row fetch the record again by Id before opening a child view, so the child
 * gets current data rather than the possibly stale row. Each child raises VolverSolicitado, which
 * leads to VolverAlListado; that hides the child and reloads the list from the database.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CalbeVio.Services;
using System.Windows.Input;

namespace CalbeVio.Views
{
    public partial class ReparacionesView : UserControl
    {
        private readonly string moneda = ConfiguracionService.ObtenerMoneda();
        /// <summary>
        /// Holds the unfiltered set from the last successful load. Filtering only reads it. It
        /// starts empty so AplicarFiltros works before any load, and it keeps its previous contents
        /// if a load throws.
        /// </summary>
        private List<ReparacionRegistro> todasLasReparaciones = new List<ReparacionRegistro>();

        public ReparacionesView()
        {
            InitializeComponent();
            // Loading runs after InitializeComponent because AplicarFiltros writes to the named
            // controls created there.
            CargarReparaciones();
        }
        private void BtnNuevaReparacion_Click(object sender, RoutedEventArgs e)
        {
            AbrirNuevaReparacion();
        }

        /// <summary>
        /// Public, so a hosting window can open the new-repair form directly without a click on the
        /// button.
        /// </summary>
        public void AbrirNuevaReparacion()
        {
            var vista = new NuevaReparacionView();
            vista.VolverSolicitado += NuevaReparacion_VolverSolicitado;

            MostrarVistaInterna(vista);
        }
        /// <summary>
        /// Public entry for opening a ticket by Id. If the record no longer exists, the list is
        /// reloaded so the missing row disappears. Any exception from the lookup or from building
        /// the ticket is shown as an error, and the current view stays as it is.
        /// </summary>
        public void AbrirReparacionPorId(long reparacionId)
        {
            try
            {
                var reparacion = DatabaseService.ObtenerReparacionPorId(reparacionId);

                if (reparacion == null)
                {
                    MessageBox.Show("No se encontró la reparación seleccionada.", "CALBEVIO", MessageBoxButton.OK, MessageBoxImage.Warning);
                    CargarReparaciones();
                    return;
                }

                AbrirTicketReparacion(reparacion);
            }
            catch (Exception ex)
            {
                MessageBox.Show("No fue posible abrir la reparación.\n\n" + ex.Message, "CALBEVIO", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void NuevaReparacion_VolverSolicitado(object? sender, EventArgs e)
        {
            VolverAlListado();
        }

        private void CargarReparaciones()
        {
            try
            {
                todasLasReparaciones = DatabaseService.ObtenerReparaciones();
                AplicarFiltros();
            }
            catch (Exception ex)
            {
                MessageBox.Show("No fue posible cargar las reparaciones.\n\n" + ex.Message, "CALBEVIO", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ListaReparaciones_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Edit, ticket and history need only a selection. Payment also needs a positive Saldo,
            // so a row with Saldo 0.00 leaves the payment button disabled.
            bool haySeleccion = ListaReparaciones.SelectedItem is ReparacionRegistro;

            BtnEditar.IsEnabled = haySeleccion;
            BtnVerTicket.IsEnabled = haySeleccion;
            BtnHistorial.IsEnabled = haySeleccion;
            BtnRegistrarPago.IsEnabled = ListaReparaciones.SelectedItem is ReparacionRegistro rSel && rSel.Saldo > 0;

            if (ListaReparaciones.SelectedItem is ReparacionRegistro reparacion)
            {
                LblSeleccion.Text = $"{reparacion.Folio}  •  {reparacion.Cliente}";
            }
            else
            {
                LblSeleccion.Text = "";
            }
        }

        private void BtnActualizarLista_Click(object sender, RoutedEventArgs e)
        {
            CargarReparaciones();
        }

        private void BtnVerTicket_Click(object sender, RoutedEventArgs e)
        {
            if (ListaReparaciones.SelectedItem is not ReparacionRegistro reparacion) return;

            AbrirTicketReparacion(reparacion);
        }

        private void BtnHistorial_Click(object sender, RoutedEventArgs e)
        {
            if (ListaReparaciones.SelectedItem is not ReparacionRegistro reparacion)
            {
                MessageBox.Show("Selecciona una reparación para consultar el historial.", "CALBEVIO", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The history view takes Id and Folio from the fresh record, not from the list row,
            // which may be out of date.
            var reparacionActualizada = DatabaseService.ObtenerReparacionPorId(reparacion.Id);

            if (reparacionActualizada == null)
            {
                MessageBox.Show("No se encontró la reparación seleccionada.", "CALBEVIO", MessageBoxButton.OK, MessageBoxImage.Warning);
                CargarReparaciones();
                return;
            }

            var vista = new HistorialReparacionView(reparacionActualizada.Id, reparacionActualizada.Folio);
            vista.VolverSolicitado += Historial_VolverSolicitado;
            MostrarVistaInterna(vista);
        }

        private void Historial_VolverSolicitado(object? sender, EventArgs e)
        {
            VolverAlListado();
        }

        private void ListaReparaciones_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ListaReparaciones.SelectedItem is not ReparacionRegistro reparacion) return;

            AbrirTicketReparacion(reparacion);
        }

        private void BtnRegistrarPago_Click(object sender, RoutedEventArgs e)
        {
            if (ListaReparaciones.SelectedItem is not ReparacionRegistro reparacion) return;

            try
            {
                // Saldo is checked against the database, not the list row, because a payment may
                // have been recorded since the list was loaded. A deleted record or one with Saldo
                // ≤ 0 shows a message and reloads the list instead of opening the payment screen.
                var actual = DatabaseService.ObtenerReparacionPorId(reparacion.Id);
                if (actual == null || actual.Saldo <= 0)
                {
                    MessageBox.Show("La reparación ya no tiene saldo pendiente.", "CALBEVIO", MessageBoxButton.OK, MessageBoxImage.Information);
                    CargarReparaciones();
                    return;
                }

                var vista = new RegistrarPagoReparacionView(actual);
                // Returning from the payment screen goes through VolverAlListado, whose reload
                // makes the new Saldo appear in the list.
                vista.VolverSolicitado += (_, __) => VolverAlListado();
                MostrarVistaInterna(vista);
            }
            catch (Exception ex)
            {
                MessageBox.Show("No fue posible abrir el cobro.\n\n" + ex.Message, "CALBEVIO", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void BtnEditar_Click(object sender, RoutedEventArgs e)
        {
            if (ListaReparaciones.SelectedItem is not ReparacionRegistro reparacionSeleccionada)
            {
                MessageBox.Show("Selecciona una reparación para editar.", "CALBEVIO", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // As with the history, the editor is given the freshly fetched record, so it edits
            // current values.
            var reparacionActualizada = DatabaseService.ObtenerReparacionPorId(reparacionSeleccionada.Id);

            if (reparacionActualizada == null)
            {
                MessageBox.Show("No se encontró la reparación seleccionada.", "CALBEVIO", MessageBoxButton.OK, MessageBoxImage.Warning);
                CargarReparaciones();
                return;
            }

            var editor = new EditarReparacionView(reparacionActualizada);
            editor.VolverSolicitado += Editor_VolverSolicitado;
            editor.ReparacionActualizada += Editor_ReparacionActualizada;

            MostrarVistaInterna(editor);
        }

        private void Editor_ReparacionActualizada(object? sender, EventArgs e)
        {
        }

        private void Editor_VolverSolicitado(object? sender, EventArgs e)
        {
            VolverAlListado();
        }

        private void AbrirTicketReparacion(ReparacionRegistro reparacion)
        {
            // Trim removes the stray space when Marca or Modelo is empty; for example, Marca
            // "Moto" with an empty Modelo gives "Moto" rather than "Moto ".
            string equipo = $"{reparacion.Marca} {reparacion.Modelo}".Trim();

            // The three amounts are passed as text formatted with "0.00" and the invariant
            // culture. For example, 1234.5 becomes "1234.50", with a dot separator and no
            // grouping, whatever the machine's regional settings are.
            var vista = new TicketReparacionView(
                reparacion.Folio,
                reparacion.Cliente,
                reparacion.Telefono,
                equipo,
                reparacion.IMEI,
                reparacion.Serial,
                reparacion.Problema,
                reparacion.Estado,
                reparacion.Garantia,
                reparacion.Total.ToString("0.00", CultureInfo.InvariantCulture),
                reparacion.Anticipo.ToString("0.00", CultureInfo.InvariantCulture),
                reparacion.Saldo.ToString("0.00", CultureInfo.InvariantCulture));

            vista.VolverSolicitado += Ticket_VolverSolicitado;
            MostrarVistaInterna(vista);
        }

        private void Ticket_VolverSolicitado(object? sender, EventArgs e)
        {
            VolverAlListado();
        }

        /// <summary>
        /// Only one child exists at a time: assigning Content replaces any earlier child, and the
        /// list is collapsed while the child is visible.
        /// </summary>
        private void MostrarVistaInterna(UserControl vista)
        {
            ListadoReparaciones.Visibility = Visibility.Collapsed;
            FormularioReparacion.Content = vista;
            FormularioReparacion.Visibility = Visibility.Visible;
        }

        private void VolverAlListado()
        {
            // Clearing Content detaches the child view. The reload that follows also resets the
            // selection-dependent buttons through AplicarFiltros.
            FormularioReparacion.Content = null;
            FormularioReparacion.Visibility = Visibility.Collapsed;
            ListadoReparaciones.Visibility = Visibility.Visible;
            CargarReparaciones();
        }

        /// <summary>
        /// These three handlers recompute the shown rows from the cached list only; none of them
        /// queries the database.
        /// </summary>
        private void TxtBuscar_TextChanged(object sender, TextChangedEventArgs e) => AplicarFiltros();
        private void CmbFiltroEstado_SelectionChanged(object sender, SelectionChangedEventArgs e) => AplicarFiltros();
        private void DpFiltroFecha_SelectedDateChanged(object sender, SelectionChangedEventArgs e) => AplicarFiltros();

        private void AplicarFiltros()
        {
            // Returns early while ListaReparaciones is not yet assigned. The controls used below
            // are null-checked one by one for the same reason.
            if (ListaReparaciones == null) return;

            var lista = todasLasReparaciones.AsEnumerable();

            // An empty or blank search box adds no text condition, so every row passes this stage.
            string busqueda = TxtBuscar?.Text?.Trim() ?? "";
            if (!string.IsNullOrWhiteSpace(busqueda))
            {
                // A row passes if any of these eight fields contains the trimmed search text,
                // ignoring case. For example, "sam" matches a Marca of "Samsung". Null or blank
                // fields never match.
                lista = lista.Where(r =>
                    Contiene(r.Folio, busqueda) ||
                    Contiene(r.Cliente, busqueda) ||
                    Contiene(r.Telefono, busqueda) ||
                    Contiene(r.Correo, busqueda) ||
                    Contiene(r.Marca, busqueda) ||
                    Contiene(r.Modelo, busqueda) ||
                    Contiene(r.IMEI, busqueda) ||
                    Contiene(r.Serial, busqueda));
            }

            string estadoFiltro = ObtenerTagCombo(CmbFiltroEstado);
            if (!string.IsNullOrWhiteSpace(estadoFiltro) && estadoFiltro != "TODOS")
            {
                // Both sides are normalized, so a row stored as "Delivered" matches a Tag of
                // "Entregado", since both become "entregado".
                lista = lista.Where(r =>
                    string.Equals(
                        NormalizarEstado(r.Estado),
                        NormalizarEstado(estadoFiltro),
                        StringComparison.OrdinalIgnoreCase));
            }

            if (DpFiltroFecha != null && DpFiltroFecha.SelectedDate.HasValue)
            {
                // Only the calendar day is compared, so the time of reception is ignored. Rows
                // whose FechaRecepcion cannot be parsed are excluded while a date is selected.
                var fechaSeleccionada = DpFiltroFecha.SelectedDate.Value.Date;
                lista = lista.Where(r =>
                {
                    var fechaReparacion = ObtenerFecha(r.FechaRecepcion);
                    return fechaReparacion.HasValue && fechaReparacion.Value.Date == fechaSeleccionada;
                });
            }

            // The query is evaluated once, so the binding and the empty-list label use the same
            // rows.
            var resultado = lista.ToList();
            ListaReparaciones.ItemsSource = resultado;

            if (LblSinReparaciones != null)
                LblSinReparaciones.Visibility = resultado.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Rebinding ItemsSource drops the selection, so the action buttons and the selection
            // label are reset here. SelectionChanged turns them on again when a row is picked.
            if (BtnEditar != null) BtnEditar.IsEnabled = false;
            if (BtnVerTicket != null) BtnVerTicket.IsEnabled = false;
            if (BtnHistorial != null) BtnHistorial.IsEnabled = false;
            if (BtnRegistrarPago != null) BtnRegistrarPago.IsEnabled = false;
            if (LblSeleccion != null) LblSeleccion.Text = "";
        }

        /// <summary>
        /// Case-insensitive substring test. A null, empty or whitespace field is treated as no
        /// match, never as a match of an empty search.
        /// </summary>
        private bool Contiene(string? valor, string busqueda)
        {
            if (string.IsNullOrWhiteSpace(valor)) return false;
            return valor.Contains(busqueda, StringComparison.OrdinalIgnoreCase);
        }

        private string ObtenerTagCombo(ComboBox combo)
        {
            // Only ComboBoxItem entries are read. Any other item type, a missing Tag or a null
            // combo yields "", which means no filter.
            var item = combo?.SelectedItem as ComboBoxItem;
            return item?.Tag?.ToString() ?? "";
        }
        /// <summary>
        /// Maps Spanish, English and Portuguese state labels to one key, so rows and filter tags
        /// written in different languages compare equal. Unknown values come back trimmed and
        /// lowercased, so they still match themselves. For example, "  Em Reparo " becomes "em
        /// reparo" and then "reparando".
        /// </summary>
        private string NormalizarEstado(string? estado)
        {
            if (string.IsNullOrWhiteSpace(estado))
                return "";

            var valor = estado.Trim().ToLowerInvariant();

            return valor switch
            {
                "recibido" or "received" or "recebido" => "recibido",
                "diagnóstico" or "diagnostico" or "diagnosis" or "en diagnóstico" => "diagnostico",
                "esperando autorización" or "esperando autorizacion" or "aguardando autorização" or "aguardando autorizacao" or "waiting for authorization" => "esperando_autorizacion",
                "esperando refacción" or "esperando refaccion" or "waiting for part" or "aguardando peça" or "aguardando peca" => "esperando_refaccion",
                "reparando" or "repairing" or "em reparo" or "en reparación" => "reparando",
                "terminado" or "completed" or "concluído" or "concluido" or "listo" => "terminado",
                "entregue" or "delivered" or "entregado" => "entregado",
                "cancelado" or "canceled" or "cancelled" => "cancelado",
                _ => valor
            };
        }
        /// <summary>
        /// Tries the listed formats first, using the invariant culture, so day-first and ISO-style
        /// strings parse the same way on every machine. Only if none of them fits does it fall back
        /// to TryParse, which uses the current culture. A string that neither accepts gives null.
        /// </summary>
        private DateTime? ObtenerFecha(string? fecha)
        {
            if (string.IsNullOrWhiteSpace(fecha))
                return null;

            string[] formatos =
            {
                "yyyy-MM-dd HH:mm:ss",
                "yyyy-MM-dd",
                "dd/MM/yyyy HH:mm:ss",
                "dd/MM/yyyy HH:mm",
                "dd/MM/yyyy"
            };

            if (DateTime.TryParseExact(fecha, formatos, CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out DateTime fechaExacta))
            {
                return fechaExacta;
            }

            if (DateTime.TryParse(fecha, out DateTime fechaComun))
            {
                return fechaComun;
            }

            return null;
        }
    }
}
