/*
 * Drives the cash-register screen. It shows whether a cash session is open, today's sales totals
 * by payment method, the list of today's sales and, for permitted users, the history of past
 * sessions. The open, entry, exit and close handlers each query the open session from
 * DatabaseService again, check the user's role through SesionUsuarioService, and show a modal
 * window. They then call CargarCaja to rebuild the whole screen only when the window returns true.
 * CargarCaja stores the open session in sesionCajaActual, which the status and permission methods
 * read. Dates arrive as text and are parsed by ObtenerFechaTexto, and every amount goes through
 * FormatearMoneda.
 */
using CalbeVio.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalbeVio.Views
{
    public partial class CajaView : UserControl
    {
        /// <summary>
        /// Snapshot of the open session taken by the last CargarCaja, or null when none was open.
        /// The action handlers don't read it; they query the database again, so a session opened or
        /// closed by someone else since the last refresh is still seen.
        /// </summary>
        private SesionCajaRegistro? sesionCajaActual;

        public CajaView()
        {
            InitializeComponent();
            // Loading waits for Loaded so that named elements exist and TryFindResource can reach
            // resources from parent elements. Loaded fires again each time the control re-enters
            // the visual tree, so the data reloads whenever the view is shown.
            Loaded += CajaView_Loaded;
        }

        private void CajaView_Loaded(object sender, RoutedEventArgs e)
        {
            CargarCaja();
        }

        private void BtnActualizarCaja_Click(object sender, RoutedEventArgs e)
        {
            CargarCaja();
        }

        private void BtnAbrirCaja_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Checked against the database right now, not against the cached field, so two
                // sessions are not opened when another user opened one after the last refresh.
                var sesionAbierta = DatabaseService.ObtenerSesionCajaAbierta();
                if (sesionAbierta != null)
                {
                    // A restricted employee facing a session opened by someone else is told that
                    // session must be closed first. Every other user gets the plain notice.
                    var mensaje = EsEmpleadoRestringido() && !SesionPerteneceAlUsuarioActual(sesionAbierta)
                        ? "Ya existe una sesión de caja abierta por otro usuario. Debe cerrarse ese turno antes de abrir uno nuevo."
                        : "Ya existe una sesión de caja abierta.";

                    MessageBox.Show(mensaje, "CALBEVIO", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Refreshes so the screen shows the session that already exists instead of a
                    // stale "no session" state.
                    CargarCaja();
                    return;
                }

                // GetWindow returns null when the control is not hosted in a window; the dialog is
                // then shown without an owner.
                var owner = Window.GetWindow(this);
                var ventana = new AbrirCajaWindow();

                if (owner != null)
                {
                    ventana.Owner = owner;
                }

                // ShowDialog returns a nullable bool; cancelling or closing the window gives false
                // or null, and the screen is not reloaded.
                if (ventana.ShowDialog() == true)
                {
                    CargarCaja();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "No fue posible abrir la caja.\n\n" + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void BtnEntrada_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var sesionAbierta = DatabaseService.ObtenerSesionCajaAbierta();

                // An Id of zero or less is treated the same as no session, so no movement is ever
                // tied to an unsaved record.
                if (sesionAbierta == null || sesionAbierta.Id <= 0)
                {
                    MessageBox.Show(
                        "No existe una sesión de caja abierta.",
                        "CALBEVIO",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    CargarCaja();
                    return;
                }

                // Cash entries need administrator permission, not just ownership of the session.
                // Closing, by contrast, also lets the session's opener proceed.
                if (!SesionUsuarioService.PuedeAdministrarCaja())
                {
                    MessageBox.Show(
                        "Tu usuario no tiene permiso para registrar entradas de efectivo.",
                        "CALBEVIO",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                var owner = Window.GetWindow(this);
                // The movement type is passed as text; the exit handler is identical apart from
                // passing "Salida" and using its own messages.
                var ventana = new MovimientoCajaWindow(sesionAbierta.Id, "Entrada");

                if (owner != null)
                {
                    ventana.Owner = owner;
                }

                if (ventana.ShowDialog() == true)
                {
                    CargarCaja();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "No fue posible registrar la entrada.\n\n" + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void BtnSalida_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var sesionAbierta = DatabaseService.ObtenerSesionCajaAbierta();

                if (sesionAbierta == null || sesionAbierta.Id <= 0)
                {
                    MessageBox.Show(
                        "No existe una sesión de caja abierta.",
                        "CALBEVIO",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    CargarCaja();
                    return;
                }

                if (!SesionUsuarioService.PuedeAdministrarCaja())
                {
                    MessageBox.Show(
                        "Tu usuario no tiene permiso para registrar salidas de efectivo.",
                        "CALBEVIO",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                var owner = Window.GetWindow(this);
                var ventana = new MovimientoCajaWindow(sesionAbierta.Id, "Salida");

                if (owner != null)
                {
                    ventana.Owner = owner;
                }

                if (ventana.ShowDialog() == true)
                {
                    CargarCaja();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "No fue posible registrar la salida.\n\n" + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void BtnCerrarCaja_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var sesionAbierta = DatabaseService.ObtenerSesionCajaAbierta();

                if (sesionAbierta == null || sesionAbierta.Id <= 0)
                {
                    MessageBox.Show(
                        "No existe una sesión de caja abierta.",
                        "CALBEVIO",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    CargarCaja();
                    return;
                }

                // Admins can close any session; other users can close only a session they opened
                // themselves (see PuedeOperarSesion).
                if (!PuedeOperarSesion(sesionAbierta))
                {
                    MessageBox.Show(
                        "No puedes cerrar la caja de otro usuario.",
                        "CALBEVIO",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                var owner = Window.GetWindow(this);
                var ventana = new CerrarCajaWindow(sesionAbierta.Id);

                if (owner != null)
                {
                    ventana.Owner = owner;
                }

                if (ventana.ShowDialog() == true)
                {
                    CargarCaja();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "No fue posible cerrar la caja.\n\n" + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void CargarCaja()
        {
            try
            {
                // The date label comes from the local clock and is independent of whether any sale
                // exists.
                LblFechaCaja.Text = DateTime.Now.ToString("dd/MM/yyyy");

                // The field must be set before the next two calls, because both read it to decide
                // what to show.
                sesionCajaActual = DatabaseService.ObtenerSesionCajaAbierta();
                AplicarPermisosCaja();
                CargarEstadoSesionCaja();

                var ventasBase = DatabaseService.ObtenerVentas();

                List<VentaRegistro> ventasHoy;

                // Restricted employees see only today's sales linked to the current open session,
                // and nothing when no session is open. Everyone else sees every sale dated today,
                // whatever its session.
                if (EsEmpleadoRestringido())
                {
                    if (sesionCajaActual == null || sesionCajaActual.Id <= 0)
                    {
                        ventasHoy = new List<VentaRegistro>();
                    }
                    else
                    {
                        ventasHoy = ventasBase
                            .Where(x => EsVentaDeHoy(x) && x.SesionCajaId == sesionCajaActual.Id)
                            .OrderByDescending(x => ObtenerFechaVenta(x))
                            .ThenByDescending(x => x.Id)
                            .ToList();
                    }
                }
                else
                {
                    // Newest first, ties broken by higher Id, so FirstOrDefault below yields the
                    // latest sale. Sales whose date cannot be parsed are dropped by EsVentaDeHoy.
                    ventasHoy = ventasBase
                        .Where(EsVentaDeHoy)
                        .OrderByDescending(x => ObtenerFechaVenta(x))
                        .ThenByDescending(x => x.Id)
                        .ToList();
                }

                // The total covers every sale, but the per-method sums match only the four known
                // names after trimming and ignoring case. For example, a 100 cash sale plus a 50
                // sale with a blank method gives total 150, cash 100 and other payments 0.
                var totalVentas = ventasHoy.Sum(x => x.Total);
                var totalEfectivo = ventasHoy.Where(x => EsMetodoPago(x.MetodoPago, "Efectivo")).Sum(x => x.Total);
                var totalTransferencia = ventasHoy.Where(x => EsMetodoPago(x.MetodoPago, "Transferencia")).Sum(x => x.Total);
                var totalTarjeta = ventasHoy.Where(x => EsMetodoPago(x.MetodoPago, "Tarjeta")).Sum(x => x.Total);
                var totalOtro = ventasHoy.Where(x => EsMetodoPago(x.MetodoPago, "Otro")).Sum(x => x.Total);
                // "Other payments" is transfer plus card plus "Otro"; cash is shown separately.
                var totalOtrosPagos = totalTransferencia + totalTarjeta + totalOtro;

                LblNumeroVentas.Text = ventasHoy.Count.ToString();
                LblTotalVendido.Text = FormatearMoneda(totalVentas);
                LblEfectivo.Text = FormatearMoneda(totalEfectivo);
                LblOtrosPagos.Text = FormatearMoneda(totalOtrosPagos);
                LblDesgloseEfectivo.Text = FormatearMoneda(totalEfectivo);
                LblTransferencia.Text = FormatearMoneda(totalTransferencia);
                LblTarjeta.Text = FormatearMoneda(totalTarjeta);
                LblOtro.Text = FormatearMoneda(totalOtro);

                // Guarded against division by zero: no sales gives 0. For example, 3 sales summing
                // 450 give an average of 150.
                var ticketPromedio = ventasHoy.Count > 0 ? totalVentas / ventasHoy.Count : 0m;
                LblTicketPromedio.Text = FormatearMoneda(ticketPromedio);

                var ultimaVenta = ventasHoy.FirstOrDefault();
                if (ultimaVenta != null)
                {
                    var fechaUltima = ObtenerFechaVenta(ultimaVenta);
                    LblUltimaVenta.Text = FormatearMoneda(ultimaVenta.Total);

                    if (fechaUltima != DateTime.MinValue)
                    {
                        LblHoraUltimaVenta.Text = fechaUltima.ToString("HH:mm");
                        // The last-operation label shows the latest sale's folio, or an empty
                        // string when the folio is null.
                        LblEstadoUltimaOperacion.Text = ultimaVenta.Folio ?? "";
                    }
                    else
                    {
                        LblHoraUltimaVenta.Text = "--:--";
                        LblEstadoUltimaOperacion.Text = ObtenerRecursoTexto("CajaSinOperaciones", "Sin operaciones");
                    }
                }
                else
                {
                    LblUltimaVenta.Text = FormatearMoneda(0);
                    LblHoraUltimaVenta.Text = "--:--";
                    LblEstadoUltimaOperacion.Text = ObtenerRecursoTexto("CajaSinOperaciones", "Sin operaciones");
                }

                // The grid is bound to display items built per sale, with formatted date, client,
                // method and amount, not to the raw records.
                var ventasMostrar = ventasHoy.Select(CrearVentaCajaItem).ToList();
                DgVentasCaja.ItemsSource = ventasMostrar;
                TxtSinVentasCaja.Visibility = ventasMostrar.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

                // History is loaded only for users allowed to administer the cash register. For
                // others the grid is emptied and its empty-message hidden. The panel's own
                // visibility is set separately by AplicarPermisosCaja from the employee role.
                if (SesionUsuarioService.PuedeAdministrarCaja())
                {
                    var historialSesiones = DatabaseService
                        .ObtenerHistorialSesionesCaja()
                        .Select(CrearHistorialCajaItem)
                        .ToList();

                    DgHistorialCaja.ItemsSource = historialSesiones;
                    TxtSinHistorialCaja.Visibility = historialSesiones.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                }
                else
                {
                    DgHistorialCaja.ItemsSource = null;
                    TxtSinHistorialCaja.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                // Any failure while loading resets labels and grids to zeros so figures from an
                // earlier load are not left on screen. sesionCajaActual and the session panels
                // keep whatever state was last set.
                LimpiarCaja();
                MessageBox.Show(
                    "No fue posible cargar la información de caja.\n\n" + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Switches between the no-session layout, with an amber indicator, zeros and the open
        /// button, and the open-session layout, with a green indicator and the session's own
        /// figures. Amounts such as expected cash are read from the session record, not calculated
        /// here.
        /// </summary>
        private void CargarEstadoSesionCaja()
        {
            if (sesionCajaActual == null)
            {
                PanelSinSesion.Visibility = Visibility.Visible;
                PanelSesionAbierta.Visibility = Visibility.Collapsed;

                BtnAbrirCaja.Visibility = Visibility.Visible;
                PanelBotonesCajaAbierta.Visibility = Visibility.Collapsed;

                LblEstadoCaja.Text = ObtenerRecursoTexto("CajaEstadoPendiente", "Sin sesión de caja");
                LblEstadoCaja.Foreground = new SolidColorBrush(Color.FromRgb(255, 203, 107));
                IndicadorCaja.Fill = new SolidColorBrush(Color.FromRgb(255, 203, 107));

                LblUsuarioApertura.Text = "-";
                LblHoraApertura.Text = "--:--";
                LblFondoInicial.Text = FormatearMoneda(0m);
                LblVentasEfectivoTurno.Text = FormatearMoneda(0m);
                LblEntradasTurno.Text = FormatearMoneda(0m);
                LblSalidasTurno.Text = FormatearMoneda(0m);
                LblEfectivoEsperado.Text = FormatearMoneda(0m);

                return;
            }

            PanelSinSesion.Visibility = Visibility.Collapsed;
            PanelSesionAbierta.Visibility = Visibility.Visible;

            BtnAbrirCaja.Visibility = Visibility.Collapsed;
            // The entry, exit and close buttons appear only when the user may operate this
            // session. An employee viewing another user's session therefore sees neither these
            // buttons nor the open button.
            PanelBotonesCajaAbierta.Visibility = PuedeOperarSesion(sesionCajaActual)
                ? Visibility.Visible
                : Visibility.Collapsed;

            AplicarPermisosCaja();

            // True only for an employee looking at a session someone else opened; it changes the
            // status text but not the colour.
            var sesionAjenaEmpleado = EsEmpleadoRestringido() && !SesionPerteneceAlUsuarioActual(sesionCajaActual);

            LblEstadoCaja.Text = sesionAjenaEmpleado
                ? "Caja abierta por otro usuario"
                : ObtenerRecursoTexto("CajaAbierta", "Caja abierta");
            LblEstadoCaja.Foreground = new SolidColorBrush(Color.FromRgb(76, 211, 154));
            IndicadorCaja.Fill = new SolidColorBrush(Color.FromRgb(76, 211, 154));

            var usuarioApertura = sesionCajaActual.NombreUsuarioApertura;
            if (string.IsNullOrWhiteSpace(usuarioApertura))
                usuarioApertura = "Usuario";

            LblUsuarioApertura.Text = usuarioApertura;

            // The opening date is stored as text; when it cannot be parsed, the raw text is shown
            // as is.
            var fechaApertura = ObtenerFechaTexto(sesionCajaActual.FechaApertura);

            if (fechaApertura != DateTime.MinValue)
                LblHoraApertura.Text = fechaApertura.ToString("dd/MM/yyyy HH:mm");
            else
                LblHoraApertura.Text = sesionCajaActual.FechaApertura;

            LblFondoInicial.Text = FormatearMoneda(sesionCajaActual.FondoInicial);
            LblVentasEfectivoTurno.Text = FormatearMoneda(sesionCajaActual.VentasEfectivo);
            LblEntradasTurno.Text = FormatearMoneda(sesionCajaActual.Entradas);
            LblSalidasTurno.Text = FormatearMoneda(sesionCajaActual.Salidas);
            LblEfectivoEsperado.Text = FormatearMoneda(sesionCajaActual.EfectivoEsperado);
        }

        /// <summary>
        /// The employee role is the one treated as restricted: it narrows the sales list and hides
        /// entries, exits and history.
        /// </summary>
        private bool EsEmpleadoRestringido()
        {
            return SesionUsuarioService.EsEmpleado();
        }

        private bool SesionPerteneceAlUsuarioActual(SesionCajaRegistro? sesion)
        {
            if (sesion == null)
                return false;

            // Ownership means the session's opener Id equals the logged-in user's Id.
            return sesion.UsuarioAperturaId == SesionUsuarioService.UsuarioId;
        }

        /// <summary>
        /// Null gives false. A user who can administer the cash register may operate any session;
        /// otherwise only a session they opened.
        /// </summary>
        private bool PuedeOperarSesion(SesionCajaRegistro? sesion)
        {
            if (sesion == null)
                return false;

            if (SesionUsuarioService.PuedeAdministrarCaja())
                return true;

            return SesionPerteneceAlUsuarioActual(sesion);
        }

        /// <summary>
        /// Hides the entry and exit buttons and the history panel for employees. This only changes
        /// visibility; the entry and exit handlers check PuedeAdministrarCaja themselves.
        /// </summary>
        private void AplicarPermisosCaja()
        {
            var esEmpleado = EsEmpleadoRestringido();

            BtnEntrada.Visibility = esEmpleado ? Visibility.Collapsed : Visibility.Visible;
            BtnSalida.Visibility = esEmpleado ? Visibility.Collapsed : Visibility.Visible;
            PanelHistorialCaja.Visibility = esEmpleado ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// "Today" is the local calendar date. A sale whose date text cannot be parsed is never
        /// counted as today's.
        /// </summary>
        private bool EsVentaDeHoy(VentaRegistro venta)
        {
            var fechaVenta = ObtenerFechaVenta(venta);

            if (fechaVenta == DateTime.MinValue)
                return false;

            return fechaVenta.Date == DateTime.Today;
        }

        /// <summary>
        /// Uses Fecha, and falls back to FechaCreacion only when Fecha is null or blank. A null
        /// sale gives the MinValue marker.
        /// </summary>
        private DateTime ObtenerFechaVenta(VentaRegistro venta)
        {
            if (venta == null)
                return DateTime.MinValue;

            var fechaTexto = venta.Fecha?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(fechaTexto))
                fechaTexto = venta.FechaCreacion?.Trim() ?? "";

            return ObtenerFechaTexto(fechaTexto);
        }

        /// <summary>
        /// Turns stored date text into a DateTime, with DateTime.MinValue as the "unparseable"
        /// marker that callers compare against. Null or blank text returns the marker at once. The
        /// format attempts run in order, so the exact patterns take priority over the looser
        /// culture-based parses.
        /// </summary>
        private DateTime ObtenerFechaTexto(string? fechaTexto)
        {
            var fecha = fechaTexto?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(fecha))
                return DateTime.MinValue;

            // First tries the full date and time with seconds, then the same with milliseconds,
            // then a date alone, which yields midnight.
            if (DateTime.TryParseExact(
                fecha,
                "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var fechaHoraExacta))
            {
                return fechaHoraExacta;
            }

            if (DateTime.TryParseExact(
                fecha,
                "yyyy-MM-dd HH:mm:ss.fff",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var fechaHoraMilisegundos))
            {
                return fechaHoraMilisegundos;
            }

            if (DateTime.TryParseExact(
                fecha,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var fechaConvertida))
            {
                return fechaConvertida;
            }

            // General parsing with the machine's culture comes before invariant parsing, so an
            // ambiguous slash-separated date is read in the local day/month order.
            if (DateTime.TryParse(fecha, CultureInfo.CurrentCulture, DateTimeStyles.None, out var fechaCulturaActual))
            {
                return fechaCulturaActual;
            }

            if (DateTime.TryParse(fecha, CultureInfo.InvariantCulture, DateTimeStyles.None, out var fechaInvariante))
            {
                return fechaInvariante;
            }

            // Nothing matched, so the marker is returned.
            return DateTime.MinValue;
        }

        /// <summary>
        /// Builds one grid row from a sale. When the date cannot be parsed, the raw Fecha text is
        /// shown instead of a formatted date. A blank client becomes the "general public" text from
        /// resources.
        /// </summary>
        private VentaCajaItem CrearVentaCajaItem(VentaRegistro venta)
        {
            var fecha = ObtenerFechaVenta(venta);
            var fechaMostrar = fecha == DateTime.MinValue
                ? venta.Fecha
                : fecha.ToString("dd/MM/yyyy HH:mm");

            return new VentaCajaItem
            {
                Id = venta.Id,
                Folio = venta.Folio ?? "",
                Fecha = venta.Fecha ?? "",
                FechaMostrar = fechaMostrar,
                Cliente = string.IsNullOrWhiteSpace(venta.Cliente) ? ObtenerClienteGeneral() : venta.Cliente,
                MetodoPago = ObtenerMetodoPagoMostrar(venta.MetodoPago),
                Total = venta.Total,
                TotalMostrar = FormatearMoneda(venta.Total)
            };
        }

        private HistorialCajaItem CrearHistorialCajaItem(SesionCajaRegistro sesion)
        {
            var apertura = ObtenerFechaTexto(sesion.FechaApertura);
            var cierre = ObtenerFechaTexto(sesion.FechaCierre);

            var aperturaMostrar = apertura == DateTime.MinValue
                ? sesion.FechaApertura
                : apertura.ToString("dd/MM/yyyy HH:mm");

            // An open session (status "Abierta", trimmed, ignoring case) always shows "-" as its
            // close. Otherwise the parsed close time is shown, or the raw text, or "-" when the
            // text is blank.
            var cierreMostrar = string.Equals(sesion.Estado?.Trim(), "Abierta", StringComparison.OrdinalIgnoreCase)
                ? "-"
                : cierre == DateTime.MinValue
                    ? (string.IsNullOrWhiteSpace(sesion.FechaCierre) ? "-" : sesion.FechaCierre)
                    : cierre.ToString("dd/MM/yyyy HH:mm");

            var usuario = string.IsNullOrWhiteSpace(sesion.NombreUsuarioApertura)
                ? "Usuario"
                : sesion.NombreUsuarioApertura;

            // Counted cash and difference are nullable; a missing value is shown as "-" rather
            // than as zero.
            var efectivoContado = sesion.EfectivoContado.HasValue
                ? FormatearMoneda(sesion.EfectivoContado.Value)
                : "-";

            var diferencia = sesion.Diferencia.HasValue
                ? FormatearMoneda(sesion.Diferencia.Value)
                : "-";

            return new HistorialCajaItem
            {
                Id = sesion.Id,
                AperturaMostrar = aperturaMostrar,
                CierreMostrar = cierreMostrar,
                Usuario = usuario,
                FondoInicialMostrar = FormatearMoneda(sesion.FondoInicial),
                VentasEfectivoMostrar = FormatearMoneda(sesion.VentasEfectivo),
                EntradasMostrar = FormatearMoneda(sesion.Entradas),
                SalidasMostrar = FormatearMoneda(sesion.Salidas),
                EfectivoEsperadoMostrar = FormatearMoneda(sesion.EfectivoEsperado),
                EfectivoContadoMostrar = efectivoContado,
                DiferenciaMostrar = diferencia,
                Estado = string.IsNullOrWhiteSpace(sesion.Estado) ? "-" : sesion.Estado
            };
        }

        /// <summary>
        /// Trimmed and compared ignoring case, so " efectivo " matches "Efectivo"; a null method
        /// never matches.
        /// </summary>
        private bool EsMetodoPago(string? metodoActual, string metodoBuscado)
        {
            return string.Equals(metodoActual?.Trim(), metodoBuscado, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps the four known method names to their resource texts. A blank method is shown as
        /// cash, and any other value is shown trimmed, unchanged.
        /// </summary>
        private string ObtenerMetodoPagoMostrar(string? metodo)
        {
            var limpio = metodo?.Trim() ?? "";

            if (EsMetodoPago(limpio, "Efectivo"))
                return ObtenerRecursoTexto("CajaMetodoEfectivo", "Efectivo");

            if (EsMetodoPago(limpio, "Transferencia"))
                return ObtenerRecursoTexto("CajaMetodoTransferencia", "Transferencia");

            if (EsMetodoPago(limpio, "Tarjeta"))
                return ObtenerRecursoTexto("CajaMetodoTarjeta", "Tarjeta");

            if (EsMetodoPago(limpio, "Otro"))
                return ObtenerRecursoTexto("CajaMetodoOtro", "Otro");

            if (string.IsNullOrWhiteSpace(limpio))
                return ObtenerRecursoTexto("CajaMetodoEfectivo", "Efectivo");

            return limpio;
        }

        /// <summary>
        /// Uses the resource text for the general-public client, or the built-in Spanish text when
        /// the resource is missing or its text is null.
        /// </summary>
        private string ObtenerClienteGeneral()
        {
            var valor = TryFindResource("NuevaVentaPublicoGeneral");
            return valor != null ? valor.ToString() ?? "Público general" : "Público general";
        }

        /// <summary>
        /// Falls back to the given default when the resource is missing and also when its text is
        /// blank, so a label never ends up empty.
        /// </summary>
        private string ObtenerRecursoTexto(string clave, string valorPredeterminado)
        {
            var valor = TryFindResource(clave);
            if (valor == null)
                return valorPredeterminado;

            var texto = valor.ToString();
            return string.IsNullOrWhiteSpace(texto) ? valorPredeterminado : texto;
        }

        /// <summary>
        /// Resets every summary and turn label to zero, empties both grids and shows both
        /// empty-state messages.
        /// </summary>
        private void LimpiarCaja()
        {
            LblNumeroVentas.Text = "0";
            LblTotalVendido.Text = FormatearMoneda(0);
            LblEfectivo.Text = FormatearMoneda(0);
            LblOtrosPagos.Text = FormatearMoneda(0);

            LblDesgloseEfectivo.Text = FormatearMoneda(0);
            LblTransferencia.Text = FormatearMoneda(0);
            LblTarjeta.Text = FormatearMoneda(0);
            LblOtro.Text = FormatearMoneda(0);

            LblTicketPromedio.Text = FormatearMoneda(0);
            LblUltimaVenta.Text = FormatearMoneda(0);
            LblHoraUltimaVenta.Text = "--:--";
            LblEstadoUltimaOperacion.Text = ObtenerRecursoTexto("CajaSinOperaciones", "Sin operaciones");
            LblEstadoCaja.Text = ObtenerRecursoTexto("CajaEstadoPendiente", "Sin sesión de caja");
            LblFondoInicial.Text = FormatearMoneda(0);
            LblVentasEfectivoTurno.Text = FormatearMoneda(0);
            LblEntradasTurno.Text = FormatearMoneda(0);
            LblSalidasTurno.Text = FormatearMoneda(0);
            LblEfectivoEsperado.Text = FormatearMoneda(0);

            DgVentasCaja.ItemsSource = null;
            TxtSinVentasCaja.Visibility = Visibility.Visible;

            DgHistorialCaja.ItemsSource = null;
            TxtSinHistorialCaja.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Reads the configured currency on every call, so a changed setting shows on the next
        /// refresh. A blank setting means MXN, and the code is trimmed and upper-cased first. The N
        /// formats use the current culture's separators; under a culture using comma grouping,
        /// 1234.5 in MXN gives "$1,234.50 MXN".
        /// </summary>
        private string FormatearMoneda(decimal cantidad)
        {
            var moneda = ConfiguracionService.ObtenerMoneda();

            if (string.IsNullOrWhiteSpace(moneda))
                moneda = "MXN";

            moneda = moneda.Trim().ToUpperInvariant();

            switch (moneda)
            {
                case "MXN":
                    return $"${cantidad:N2} MXN";

                case "USD":
                    return $"US${cantidad:N2}";

                case "EUR":
                    return $"€{cantidad:N2}";

                case "BRL":
                    return $"R${cantidad:N2}";

                // COP and CLP are shown without decimals; for example, 1234.6 gives "$1,235 COP".
                case "COP":
                    return $"${cantidad:N0} COP";

                case "ARS":
                    return $"${cantidad:N2} ARS";

                case "CLP":
                    return $"${cantidad:N0} CLP";

                case "PEN":
                    return $"S/ {cantidad:N2}";

                case "GTQ":
                    return $"Q {cantidad:N2}";

                case "DOP":
                    return $"RD${cantidad:N2}";

                // Any other code is written after the number, so "gbp" with 1234.5 becomes
                // "1,234.50 GBP" under a culture using comma grouping.
                default:
                    return cantidad.ToString("N2", CultureInfo.CurrentCulture) + " " + moneda;
            }
        }
    }
}
