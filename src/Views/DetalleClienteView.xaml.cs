/*
 * Shows one customer's record and their repairs inside a user control, and can swap its own
 * content for a repair ticket. The constructor fills the labels from the customer object, then
 * loads the repairs from DatabaseService. Each repair is mapped to a display row whose state, date
 * and total are already formatted as text, using the language, date format and currency read from
 * ConfiguracionService. Double-clicking a row reads the full repair by id and puts a
 * TicketReparacionView in Content. When that ticket asks to go back, the saved detail content is
 * restored and the list is loaded again. The back button only raises VolverSolicitado.
 */
using Microsoft.Win32;
using CalbeVio.Services;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CalbeVio.Views
{
    /// <summary>
    /// Interaction logic for DetalleClienteView.xaml
    /// </summary>
    public partial class DetalleClienteView : UserControl
    {
        /// <summary>
        /// Raised only by BtnVolver_Click; this view does not navigate on its own, so its host must
        /// subscribe to leave it.
        /// </summary>
        public event EventHandler? VolverSolicitado;

        /// <summary>
        /// Its Id is the key for the repair query, both on the first load and on every reload after
        /// a ticket closes.
        /// </summary>
        private readonly ClienteRegistro cliente;
        /// <summary>
        /// Holds the XAML-built detail tree so that Ticket_VolverSolicitado can put it back after
        /// AbrirTicketReparacion has replaced Content with a ticket.
        /// </summary>
        private readonly object contenidoDetalleOriginal;
        public DetalleClienteView(ClienteRegistro cliente)
        {
            InitializeComponent();

            // Must be captured right after InitializeComponent and before any ticket swap;
            // captured later, it could be the ticket instead of the detail layout.
            contenidoDetalleOriginal = Content;
            this.cliente = cliente;
            // Labels are filled first; the repair load reports its own errors in a message box, so
            // a failing query does not stop the constructor.
            MostrarCliente();
            CargarReparacionesCliente();
        }

        /// <summary>
        /// Each empty field shows the localized placeholder from MostrarValor, but the header takes
        /// the raw Nombre, so an empty name leaves the header blank while LblNombre shows the
        /// placeholder.
        /// </summary>
        private void MostrarCliente()
        {
            LblNombreCabecera.Text = cliente.Nombre;
            LblNombre.Text = MostrarValor(cliente.Nombre);
            LblTelefono.Text = MostrarValor(cliente.Telefono);
            LblWhatsApp.Text = MostrarValor(cliente.WhatsApp);
            LblCorreo.Text = MostrarValor(cliente.Correo);
            LblDireccion.Text = MostrarValor(cliente.Direccion);
            LblIdentificacion.Text = MostrarValor(cliente.RfcIdentificacion);
            LblNotas.Text = MostrarValor(cliente.Notas);
            LblFechaRegistro.Text = FormatearFecha(cliente.FechaRegistro);
            LblFechaActualizacion.Text = FormatearFecha(cliente.FechaActualizacion);
        }
        /// <summary>
        /// Runs from the constructor and again after returning from a ticket, so ItemsSource is
        /// replaced as a whole each time rather than appended to.
        /// </summary>
        private void CargarReparacionesCliente()
        {
            try
            {
                // Each repair becomes a row of ready-to-show strings, while Id stays numeric for
                // the double-click lookup; the language, format and currency are read from
                // configuration again for every row.
                var reparaciones = DatabaseService.ObtenerReparacionesPorCliente(cliente.Id)

                    .Select(r => new ReparacionClienteVisual
                    {
                        Id = r.Id,
                        Folio = r.Folio,
                        Marca = r.Marca,
                        Modelo = r.Modelo,
                        IMEI = r.IMEI,
                        Estado = TraducirEstado(r.Estado),
                        FechaRecepcion = FormatearFechaCorta(r.FechaRecepcion),
                        TotalMostrar = FormatearMoneda(r.Total)
                    })
                    .ToList();

                ListaReparacionesCliente.ItemsSource = reparaciones;

                // The empty panel and the list are mutually exclusive: zero rows shows the panel
                // and collapses the list, and any other count does the opposite.
                PanelSinReparaciones.Visibility = reparaciones.Count == 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                ListaReparacionesCliente.Visibility = reparaciones.Count > 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                // For example, 3 rows with the language set to "en" give "3 repairs".
                LblCantidadReparaciones.Text = ObtenerTextoCantidadReparaciones(reparaciones.Count);


            }
            catch (Exception ex)
            {
                // Any failure falls back to the empty state with a count of 0, so rows from an
                // earlier load do not stay on screen beside the error box.
                ListaReparacionesCliente.ItemsSource = null;
                ListaReparacionesCliente.Visibility = Visibility.Collapsed;
                PanelSinReparaciones.Visibility = Visibility.Visible;
                LblCantidadReparaciones.Text = ObtenerTextoCantidadReparaciones(0);

                MessageBox.Show(
                    $"{ObtenerMensajeErrorReparaciones()}\n\n{ex.Message}",
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

        }

        /// <summary>
        /// The singular is used only for exactly 1, so 0 reads as "0 reparaciones". Any language
        /// other than "en" or "pt", including an empty one, falls to Spanish.
        /// </summary>
        private string ObtenerTextoCantidadReparaciones(int cantidad)
        {
            string idioma = ConfiguracionService.ObtenerIdioma();

            return idioma switch
            {
                "en" => cantidad == 1
                    ? "1 repair"
                    : $"{cantidad} repairs",

                "pt" => ObtenerTextoCantidadReparacionesPortugues(cantidad),

                _ => cantidad == 1
                    ? "1 reparación"
                    : $"{cantidad} reparaciones"
            };
        }

        private string ObtenerTextoCantidadReparacionesPortugues(int cantidad)
        {
            return cantidad == 1
                ? "1 reparo"
                : $"{cantidad} reparos";
        }
        /// <summary>
        /// Accepts a stored state written in Spanish, English or Portuguese and shows it in the
        /// configured language. Normalizar trims, lowercases and strips accents, so " Esperando
        /// Autorización " becomes "esperando autorizacion", matches the third arm and gives
        /// "Waiting for Authorization" when the language is "en". An unrecognized state is returned
        /// in its original, unnormalized form.
        /// </summary>
        private string TraducirEstado(string estado)
        {
            if (string.IsNullOrWhiteSpace(estado))
                return MostrarValor("");

            string estadoNormalizado = Normalizar(estado);
            string idioma = ConfiguracionService.ObtenerIdioma();

            return estadoNormalizado switch
            {
                "recibido" or "received" or "recebido" =>
                    idioma == "en" ? "Received" :
                    idioma == "pt" ? "Recebido" :
                    "Recibido",

                "diagnostico" or "diagnosis" =>
                    idioma == "en" ? "Diagnosis" :
                    idioma == "pt" ? "Diagnóstico" :
                    "Diagnóstico",

                "esperando autorizacion" or "aguardando autorizacao" or "waiting for authorization" =>
                    idioma == "en" ? "Waiting for Authorization" :
                    idioma == "pt" ? "Aguardando Autorização" :
                    "Esperando Autorización",

                "esperando refaccion" or "waiting for part" or "aguardando peca" =>
                    idioma == "en" ? "Waiting for Part" :
                    idioma == "pt" ? "Aguardando Peça" :
                    "Esperando Refacción",

                "reparando" or "repairing" or "em reparo" =>
                    idioma == "en" ? "Repairing" :
                    idioma == "pt" ? "Em Reparo" :
                    "Reparando",

                "terminado" or "completed" or "concluido" =>
                    idioma == "en" ? "Completed" :
                    idioma == "pt" ? "Concluído" :
                    "Terminado",

                "entregado" or "delivered" or "entregue" =>
                    idioma == "en" ? "Delivered" :
                    idioma == "pt" ? "Entregue" :
                    "Entregado",

                "cancelado" or "cancelled" or "canceled" =>
                    idioma == "en" ? "Cancelled" :
                    idioma == "pt" ? "Cancelado" :
                    "Cancelado",

                _ => estado
            };
        }

        /// <summary>
        /// Returns the value unchanged when it has any non-whitespace character; otherwise it
        /// returns the localized no-data text. Callers pass "" to get only the placeholder.
        /// </summary>
        private string MostrarValor(string? valor)
        {
            if (!string.IsNullOrWhiteSpace(valor))
                return valor;

            string idioma = ConfiguracionService.ObtenerIdioma();

            return idioma switch
            {
                "en" => "No data",
                "pt" => "Sem dados",
                _ => "Sin dato"
            };
        }

        /// <summary>
        /// A value that cannot be parsed is shown exactly as stored. English gets a 12-hour clock
        /// with AM/PM and other languages a 24-hour clock, so with the default pattern a time of
        /// 14:05 ends in "• 02:05 PM" or "• 14:05".
        /// </summary>
        private string FormatearFecha(string? fecha)
        {
            if (string.IsNullOrWhiteSpace(fecha))
                return MostrarValor("");

            var fechaConvertida = ConvertirFecha(fecha);

            if (!fechaConvertida.HasValue)
                return fecha;

            string formatoConfigurado = ConfiguracionService.ObtenerFormatoFecha();

            if (string.IsNullOrWhiteSpace(formatoConfigurado))
                formatoConfigurado = "dd/MM/yyyy";

            string idioma = ConfiguracionService.ObtenerIdioma();

            // A configured pattern that DateTime cannot apply throws a FormatException. The catch
            // then uses the built-in pattern, so the label still shows a date.
            try
            {
                if (idioma == "en")
                {
                    return fechaConvertida.Value.ToString(
                        $"{formatoConfigurado} • hh:mm tt",
                        System.Globalization.CultureInfo.InvariantCulture);
                }

                return fechaConvertida.Value.ToString(
                    $"{formatoConfigurado} • HH:mm",
                    System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return fechaConvertida.Value.ToString(
                    "dd/MM/yyyy • HH:mm",
                    System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Uses the same parsing and fallbacks as FormatearFecha, but with the date pattern alone:
        /// no time part and no language switch, for the list's reception column.
        /// </summary>
        private string FormatearFechaCorta(string? fecha)
        {
            if (string.IsNullOrWhiteSpace(fecha))
                return MostrarValor("");

            var fechaConvertida = ConvertirFecha(fecha);

            if (!fechaConvertida.HasValue)
                return fecha;

            string formatoConfigurado = ConfiguracionService.ObtenerFormatoFecha();

            if (string.IsNullOrWhiteSpace(formatoConfigurado))
                formatoConfigurado = "dd/MM/yyyy";

            try
            {
                return fechaConvertida.Value.ToString(
                    formatoConfigurado,
                    System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return fechaConvertida.Value.ToString(
                    "dd/MM/yyyy",
                    System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// The exact formats are tried first under the invariant culture, so stored values in these
        /// shapes parse the same way whatever the machine's culture is. The array is tried in
        /// order, so a slash date is read day-first, and it is read month-first only when its
        /// second field is above 12.
        /// </summary>
        private DateTime? ConvertirFecha(string fecha)
        {
            string[] formatos =
            {
                "yyyy-MM-dd HH:mm:ss",
                "yyyy-MM-dd HH:mm",
                "yyyy-MM-dd",
                "dd/MM/yyyy HH:mm:ss",
                "dd/MM/yyyy HH:mm",
                "dd/MM/yyyy",
                "MM/dd/yyyy HH:mm:ss",
                "MM/dd/yyyy HH:mm",
                "MM/dd/yyyy"
            };

            if (DateTime.TryParseExact(
                fecha,
                formatos,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out DateTime fechaExacta))
            {
                return fechaExacta;
            }

            // Next comes a looser parse in the current culture, then one in the invariant culture.
            // Null comes back only when all three attempts fail, and callers then show the
            // original text.
            if (DateTime.TryParse(
                fecha,
                System.Globalization.CultureInfo.CurrentCulture,
                System.Globalization.DateTimeStyles.None,
                out DateTime fechaCurrentCulture))
            {
                return fechaCurrentCulture;
            }

            if (DateTime.TryParse(
                fecha,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out DateTime fechaInvariant))
            {
                return fechaInvariant;
            }

            return null;
        }

        /// <summary>
        /// An empty setting defaults to MXN, and the code is trimmed and uppercased so " usd "
        /// matches USD. COP and CLP use N0 and drop decimals. No culture is passed, so separators
        /// follow the current culture: 1234.5 in USD gives "US$1,234.50" under comma grouping, and
        /// an unknown "gbp" gives "1,234.50 GBP".
        /// </summary>
        private string FormatearMoneda(decimal cantidad)
        {
            string moneda = ConfiguracionService.ObtenerMoneda();

            if (string.IsNullOrWhiteSpace(moneda))
                moneda = "MXN";

            moneda = moneda.Trim().ToUpperInvariant();

            return moneda switch
            {
                "MXN" => $"${cantidad:N2} MXN",
                "USD" => $"US${cantidad:N2}",
                "EUR" => $"€{cantidad:N2}",
                "BRL" => $"R${cantidad:N2}",
                "COP" => $"${cantidad:N0} COP",
                "ARS" => $"${cantidad:N2} ARS",
                "CLP" => $"${cantidad:N0} CLP",
                "PEN" => $"S/ {cantidad:N2}",
                "GTQ" => $"Q {cantidad:N2}",
                "DOP" => $"RD${cantidad:N2}",
                _ => $"{cantidad:N2} {moneda}"
            };
        }
        private string ObtenerMensajeErrorReparaciones()
        {
            string idioma = ConfiguracionService.ObtenerIdioma();

            return idioma switch
            {
                "en" => "The customer's repairs could not be loaded.",
                "pt" => "Não foi possível carregar os reparos do cliente.",
                _ => "No fue posible cargar las reparaciones del cliente."
            };
        }


        /// <summary>
        /// Lowercasing comes first, so uppercase accented letters are also caught by these
        /// lowercase replacements; only the listed letters lose their accents. Null or whitespace
        /// becomes "".
        /// </summary>
        private string Normalizar(string? valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
                return "";

            return valor
                .Trim()
                .ToLowerInvariant()
                .Replace("á", "a")
                .Replace("é", "e")
                .Replace("í", "i")
                .Replace("ó", "o")
                .Replace("ú", "u")
                .Replace("ã", "a")
                .Replace("õ", "o")
                .Replace("ç", "c");

        }
        /// <summary>
        /// A preview (tunneling) event, so it runs before the row's own mouse handling.
        /// ContainerFromElement walks up from the clicked element to its ListViewItem, and
        /// double-clicks on empty space outside a row give null and are ignored. Handled is set
        /// only when a ticket is actually going to open.
        /// </summary>
        private void ListaReparacionesCliente_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Solo doble clic izquierdo.
            if (e.ClickCount != 2)
                return;

            DependencyObject? elementoOriginal = e.OriginalSource as DependencyObject;

            if (elementoOriginal == null)
                return;

            ListViewItem? itemSeleccionado =
                ItemsControl.ContainerFromElement(ListaReparacionesCliente, elementoOriginal) as ListViewItem;

            if (itemSeleccionado == null)
                return;

            ReparacionClienteVisual? reparacion = itemSeleccionado.DataContext as ReparacionClienteVisual;

            if (reparacion == null)
                return;

            // The list rows come from the database mapping, so an id of 0 or less is refused here
            // before any lookup is tried.
            if (reparacion.Id <= 0)
            {
                MessageBox.Show(
                    "La reparación seleccionada no tiene un ID válido.",
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            e.Handled = true;

            AbrirTicketReparacion(reparacion.Id);
        }
        /// <summary>
        /// The full repair is read again because a list row holds only display text. Amounts go to
        /// the ticket as invariant "0.00" text, so 1500 becomes "1500.00", unlike the currency text
        /// in the list. Trim removes the gap when brand or model is empty.
        /// </summary>
        private void AbrirTicketReparacion(long reparacionId)
        {
            try
            {
                ReparacionRegistro? reparacion = DatabaseService.ObtenerReparacionPorId(reparacionId);

                if (reparacion == null)
                {
                    MessageBox.Show(
                        "No se encontró la reparación seleccionada.",
                        "CALBEVIO",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                string dispositivo = $"{reparacion.Marca} {reparacion.Modelo}".Trim();

                var ticket = new TicketReparacionView(
                    reparacion.Folio,
                    reparacion.Cliente,
                    reparacion.Telefono,
                    dispositivo,
                    reparacion.IMEI,
                    reparacion.Serial,
                    reparacion.Problema,
                    reparacion.Estado,
                    reparacion.Garantia,
                    reparacion.Total.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                    reparacion.Anticipo.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                    reparacion.Saldo.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));

                // Subscribing before the swap makes sure the ticket's back request returns here
                // and restores the detail content.
                ticket.VolverSolicitado += Ticket_VolverSolicitado;

                Content = ticket;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"No fue posible abrir el ticket de la reparación.\n\n{ex.Message}",
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Restores the saved detail tree, then queries the repairs again so the list reflects the
        /// database as it is now.
        /// </summary>
        private void Ticket_VolverSolicitado(object? sender, EventArgs e)
        {
            Content = contenidoDetalleOriginal;
            CargarReparacionesCliente();
        }
        /// <summary>
        /// Only notifies the host; the content shown by this view is not changed here.
        /// </summary>
        private void BtnVolver_Click(object? sender, RoutedEventArgs e)
        {
            VolverSolicitado?.Invoke(this, EventArgs.Empty);
        }
    }
    /// <summary>
    /// Row model for the repair list: Id stays numeric for the double-click lookup, and every other
    /// property is text already formatted by CargarReparacionesCliente.
    /// </summary>
    public class ReparacionClienteVisual
    {
        public long Id { get; set; }
        public string Folio { get; set; } = "";
        public string Marca { get; set; } = "";
        public string Modelo { get; set; } = "";
        public string IMEI { get; set; } = "";
        public string Estado { get; set; } = "";
        public string FechaRecepcion { get; set; } = "";
        public string TotalMostrar { get; set; } = "";
    }
}
