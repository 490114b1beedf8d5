/*
 * Hosts the application shell after login. It provides a left menu whose buttons either place a
 * new view in MainContent or return to the dashboard panel, a header that shows the logged-in user
 * and role, and a summary of today's sales and repair counts. Which menu buttons are shown depends
 * on the role held by SesionUsuarioService, and the Reportes and Configuración handlers check the
 * role again before they open their views. Logging out is blocked while DatabaseService reports an
 * open cash session. Otherwise the session is ended, LoginWindow is shown modally, and the shell
 * either refreshes for the new user or shuts the application down. A new-repair view can lock the
 * menu through a paired start and finish call.
 */
using System;
using System.Linq;
using System.Windows;
using CalbeVio.Services;
using CalbeVio.Views;

namespace CalbeVio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set while the logout and re-login sequence runs, and cleared once a new user has logged
        /// in.
        /// </summary>
        private bool cerrandoSesion = false;

        public MainWindow()
        {
            InitializeComponent();

            Loaded += MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // On load the header labels are filled first, then menu visibility is set for the
            // role, then the dashboard figures are loaded; MostrarInicio repeats the same three
            // steps.
            CargarUsuarioActual();
            AplicarPermisosUsuario();
            CargarResumenDashboard();
        }

        private void CargarUsuarioActual()
        {
            // With no active session the header shows a fixed placeholder and no role.
            if (!SesionUsuarioService.HaySesionActiva)
            {
                LblUsuarioConectado.Text = "Sin usuario";
                LblRolUsuario.Text = "";
                return;
            }

            var nombreCompleto = SesionUsuarioService.NombreUsuario;
            var rol = SesionUsuarioService.Rol;

            // When the full name is empty or whitespace, the login name is shown instead.
            if (string.IsNullOrWhiteSpace(nombreCompleto))
            {
                nombreCompleto = SesionUsuarioService.Usuario;
            }

            LblUsuarioConectado.Text = nombreCompleto;
            LblRolUsuario.Text = TraducirRol(rol);
        }

        private string TraducirRol(string rol)
        {
            // The label language comes from the saved setting rather than the login combo box; any
            // code other than en or pt gets the Spanish text.
            var idioma = ConfiguracionService.ObtenerIdioma();

            // Role names match ignoring case: "encargado" with the saved code pt gives "Gerente".
            // A role that matches none of the three names is returned unchanged.
            if (string.Equals(rol, "Administrador", StringComparison.OrdinalIgnoreCase))
            {
                return idioma switch
                {
                    "en" => "Administrator",
                    "pt" => "Administrador",
                    _ => "Administrador"
                };
            }

            if (string.Equals(rol, "Encargado", StringComparison.OrdinalIgnoreCase))
            {
                return idioma switch
                {
                    "en" => "Manager",
                    "pt" => "Gerente",
                    _ => "Encargado"
                };
            }

            if (string.Equals(rol, "Empleado", StringComparison.OrdinalIgnoreCase))
            {
                return idioma switch
                {
                    "en" => "Employee",
                    "pt" => "Funcionário",
                    _ => "Empleado"
                };
            }

            return rol;
        }

        private void AplicarPermisosUsuario()
        {
            // Ensure initial visibility of top-level buttons
            BtnInicio.Visibility = Visibility.Visible;
            BtnReparaciones.Visibility = Visibility.Visible;
            BtnClientes.Visibility = Visibility.Visible;
            BtnInventario.Visibility = Visibility.Visible;
            BtnVentas.Visibility = Visibility.Visible;
            BtnCaja.Visibility = Visibility.Visible;

            // Ensure initial visibility of quick access buttons
            BtnNuevaReparacionRapida.Visibility = Visibility.Visible;
            BtnNuevaVentaRapida.Visibility = Visibility.Visible;
            BtnNuevoClienteRapido.Visibility = Visibility.Visible;
            BtnNuevoProductoRapido.Visibility = Visibility.Visible;

            // Restricted views default to hidden
            BtnReportes.Visibility = Visibility.Collapsed;
            BtnConfiguracion.Visibility = Visibility.Collapsed;

            // Everything above is reset first because this method runs again after each re-login
            // and each return to the dashboard, so buttons shown for a previous user's role are
            // collapsed again; without a session only the two restricted buttons are hidden.
            if (!SesionUsuarioService.HaySesionActiva)
                return;

            // The role is trimmed and a null role becomes empty; a role matching none of the three
            // names keeps both restricted buttons hidden.
            var rolUsuario = SesionUsuarioService.Rol?.Trim() ?? "";

            // Admin: can see Reportes and Configuration
            if (string.Equals(rolUsuario, "Administrador", StringComparison.OrdinalIgnoreCase))
            {
                BtnReportes.Visibility = Visibility.Visible;
                BtnConfiguracion.Visibility = Visibility.Visible;
            }
            // Encargado: can see Reportes
            else if (string.Equals(rolUsuario, "Encargado", StringComparison.OrdinalIgnoreCase))
            {
                BtnReportes.Visibility = Visibility.Visible;
                BtnConfiguracion.Visibility = Visibility.Collapsed;
            }
            // Empleado: hidden from Reportes and Configuración (already done above)
            else if (string.Equals(rolUsuario, "Empleado", StringComparison.OrdinalIgnoreCase))
            {
                BtnReportes.Visibility = Visibility.Collapsed;
                BtnConfiguracion.Visibility = Visibility.Collapsed;
            }
        }

        private void BtnCerrarSesion_Click(object sender,
            RoutedEventArgs e)
        {
            // An open cash session blocks logout no matter who opened it; in both branches the
            // user is sent to the Caja view and the session stays active.
            var cajaAbierta = DatabaseService.ObtenerSesionCajaAbierta();

            if (cajaAbierta != null)
            {
                var usuarioActualId = SesionUsuarioService.UsuarioId;

                // Si el usuario logueado abrió la caja, debe cerrarla
                if (cajaAbierta.UsuarioAperturaId == usuarioActualId)
                {
                    MessageBox.Show(
                        ObtenerTexto(
                            "UsuarioCajaAbiertaCerrarSesion",
                            "Tienes una caja abierta.\n\nDebes cerrar tu turno de caja antes de cerrar sesión."),
                        "CALBEVIO",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    MostrarCaja();
                    return;
                }

                // The message joins the localized lead-in, the opener's name (or "otro usuario"
                // when it is blank) and the localized detail, with no separator between the
                // lead-in and the name.
                var abiertaPor = cajaAbierta.NombreUsuarioApertura;

                if (string.IsNullOrWhiteSpace(abiertaPor))
                {
                    abiertaPor = "otro usuario";
                }

                MessageBox.Show(
                    ObtenerTexto(
                        "UsuarioOtraCajaAbierta",
                        "Existe una caja abierta perteneciente a ") +
                    abiertaPor +
                    ".\n\n" +
                    ObtenerTexto(
                        "UsuarioOtraCajaAbiertaDetalle",
                        "La caja debe cerrarse antes de cambiar de usuario."),
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                MostrarCaja();
                return;
            }

            var respuesta = MessageBox.Show(
                ObtenerTexto(
                    "UsuarioConfirmarCerrarSesion",
                    "¿Deseas cerrar la sesión actual?"),
                "CALBEVIO",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Any answer other than Yes, including closing the box, leaves the session untouched.
            if (respuesta != MessageBoxResult.Yes)
                return;

            cerrandoSesion = true;

            // The session is ended before the login dialog opens, so the dialog starts with no
            // logged-in user.
            SesionUsuarioService.CerrarSesion();

            var loginWindow = new LoginWindow();

            // ShowDialog blocks here until the login window closes; only DialogResult true counts
            // as a successful login.
            var resultado = loginWindow.ShowDialog();

            if (resultado == true)
            {
                // The shell is refreshed for the new user and returned to the dashboard, so a view
                // opened by the previous user does not stay on screen.
                CargarUsuarioActual();
                AplicarPermisosUsuario();
                MostrarInicio();

                cerrandoSesion = false;
            }
            else
            {
                // Closing or cancelling the login leaves no session, so the application is shut
                // down rather than showing the shell without a user.
                Application.Current.Shutdown();
            }
        }

        private void BtnReparaciones_Click(object sender,
            RoutedEventArgs e)
        {
            MostrarReparaciones(false);
        }

        private void BtnNuevaReparacion_Click(object sender,
            RoutedEventArgs e)
        {
            MostrarReparaciones(true);
        }

        /// <summary>
        /// Each Mostrar method builds a new view on every call, so any state held by the previous
        /// view is dropped. abrirFormulario, set by the quick-access handlers, opens the new-repair
        /// form on the view after it has been placed in MainContent.
        /// </summary>
        private void MostrarReparaciones(bool abrirFormulario)
        {
            DashboardPanel.Visibility = Visibility.Collapsed;
            MainContent.Visibility = Visibility.Visible;

            var vista = new ReparacionesView();

            MainContent.Content = vista;

            // DesactivarMenu resets all menu styles; highlighting the button before this call
            // would be undone.
            DesactivarMenu();

            BtnReparaciones.Style =
                (Style)FindResource("MenuButtonActive");

            if (abrirFormulario)
            {
                vista.AbrirNuevaReparacion();
            }
        }

        private void BtnClientes_Click(object sender,
            RoutedEventArgs e)
        {
            MostrarClientes(false);
        }

        private void BtnNuevoCliente_Click(object sender,
            RoutedEventArgs e)
        {
            MostrarClientes(true);
        }

        /// <summary>
        /// Same sequence as MostrarReparaciones; the form flag opens the new-client form.
        /// </summary>
        private void MostrarClientes(bool abrirFormulario)
        {
            DashboardPanel.Visibility = Visibility.Collapsed;
            MainContent.Visibility = Visibility.Visible;

            var vista = new ClientesView();

            MainContent.Content = vista;

            DesactivarMenu();

            BtnClientes.Style =
                (Style)FindResource("MenuButtonActive");

            if (abrirFormulario)
            {
                vista.AbrirNuevoCliente();
            }
        }

        private void BtnInventario_Click(object sender,
            RoutedEventArgs e)
        {
            MostrarInventario(false);
        }

        private void BtnNuevoProducto_Click(object sender,
            RoutedEventArgs e)
        {
            MostrarInventario(true);
        }

        /// <summary>
        /// Same sequence as MostrarReparaciones; the form flag opens the new-product form.
        /// </summary>
        private void MostrarInventario(bool abrirFormulario)
        {
            DashboardPanel.Visibility = Visibility.Collapsed;
            MainContent.Visibility = Visibility.Visible;

            var vista = new InventarioView();

            MainContent.Content = vista;

            DesactivarMenu();

            BtnInventario.Style =
                (Style)FindResource("MenuButtonActive");

            if (abrirFormulario)
            {
                vista.AbrirNuevoProducto();
            }
        }

        private void BtnVentas_Click(object sender,
            RoutedEventArgs e)
        {
            MostrarVentas(false);
        }

        private void BtnNuevaVenta_Click(object sender,
            RoutedEventArgs e)
        {
            MostrarVentas(true);
        }

        /// <summary>
        /// Same sequence as MostrarReparaciones; the form flag opens the new-sale form.
        /// </summary>
        private void MostrarVentas(bool abrirFormulario)
        {
            DashboardPanel.Visibility = Visibility.Collapsed;
            MainContent.Visibility = Visibility.Visible;

            var vista = new VentasView();

            MainContent.Content = vista;

            DesactivarMenu();

            BtnVentas.Style =
                (Style)FindResource("MenuButtonActive");

            if (abrirFormulario)
            {
                vista.AbrirNuevaVenta();
            }
        }

        private void BtnCaja_Click(object sender,
            RoutedEventArgs e)
        {
            MostrarCaja();
        }

        /// <summary>
        /// Has no form flag; it is also the view shown when logout is blocked by an open cash
        /// session.
        /// </summary>
        private void MostrarCaja()
        {
            DashboardPanel.Visibility = Visibility.Collapsed;
            MainContent.Visibility = Visibility.Visible;

            var vista = new CajaView();

            MainContent.Content = vista;

            DesactivarMenu();

            BtnCaja.Style =
                (Style)FindResource("MenuButtonActive");
        }

        private void BtnReportes_Click(object sender,
            RoutedEventArgs e)
        {
            // The role is checked again here regardless of whether the button is visible, so the
            // handler itself refuses users for whom neither EsAdministrador nor EsEncargado holds.
            if (!SesionUsuarioService.EsAdministrador() &&
                !SesionUsuarioService.EsEncargado())
            {
                MessageBox.Show(
                    ObtenerTexto(
                        "UsuarioSinPermiso",
                        "No tienes permiso para acceder a este módulo."),
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            DashboardPanel.Visibility = Visibility.Collapsed;
            MainContent.Visibility = Visibility.Visible;

            var vista = new ReportesView();

            MainContent.Content = vista;

            DesactivarMenu();

            BtnReportes.Style =
                (Style)FindResource("MenuButtonActive");
        }

        private void BtnConfiguracion_Click(object sender,
            RoutedEventArgs e)
        {
            // Only EsAdministrador opens Configuración; the warning reuses the UsuarioSinPermiso
            // key, so when that resource exists it shows the same text as for Reportes, and only
            // the fallback differs.
            if (!SesionUsuarioService.EsAdministrador())
            {
                MessageBox.Show(
                    ObtenerTexto(
                        "UsuarioSinPermiso",
                        "No tienes permiso para acceder a Configuración."),
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            DashboardPanel.Visibility = Visibility.Collapsed;
            MainContent.Visibility = Visibility.Visible;

            var vista = new ConfiguracionView();

            MainContent.Content = vista;

            DesactivarMenu();

            BtnConfiguracion.Style =
                (Style)FindResource("MenuButtonActive");
        }

        private void BtnInicio_Click(object sender,
            RoutedEventArgs e)
        {
            MostrarInicio();
        }

        private void MostrarInicio()
        {
            // Clearing Content drops the current view; the header, permissions and dashboard
            // figures are reloaded on every return home, so the counts include changes made in
            // other views.
            MainContent.Content = null;

            MainContent.Visibility = Visibility.Collapsed;
            DashboardPanel.Visibility = Visibility.Visible;

            DesactivarMenu();

            BtnInicio.Style =
                (Style)FindResource("MenuButtonActive");

            CargarUsuarioActual();
            AplicarPermisosUsuario();
            CargarResumenDashboard();
        }

        /// <summary>
        /// Today's sales and the repairs counted by the status the program writes: Recibido;
        /// En diagnóstico and En reparación; Listo.
        /// </summary>
        private void CargarResumenDashboard()
        {
            // hoy is today's local date as yyyy-MM-dd, and a sale counts when its Fecha text
            // starts with it, so a Fecha stored in that form with a time after the date still
            // matches; a null Fecha is treated as empty and never matches.
            string hoy = DateTime.Now.ToString("yyyy-MM-dd");

            decimal ventasHoy = DatabaseService.ObtenerVentas()
                .Where(x => (x.Fecha ?? "").StartsWith(hoy))
                .Sum(x => x.Total);

            var reparaciones = DatabaseService.ObtenerReparaciones();

            LblMonedaDashboard.Text = MonedaService.ObtenerSimbolo();
            // N2 formats with the current culture's separators and two decimals; with no sales
            // today the sum is 0 and is shown as zero with two decimals.
            LblVentasHoy.Text = ventasHoy.ToString("N2");
            // Status names are compared exactly, including case and accents; a repair in any other
            // status falls into none of the three counts.
            LblEquiposRecibidos.Text = reparaciones.Count(x => x.Estado == "Recibido").ToString();
            LblEnReparacion.Text = reparaciones.Count(x => x.Estado == "En diagnóstico" || x.Estado == "En reparación").ToString();
            LblTerminados.Text = reparaciones.Count(x => x.Estado == "Listo").ToString();
        }

        /// <summary>
        /// FindResource throws if a key is missing, so both MenuButton and MenuButtonActive must be
        /// defined in resources this window can reach.
        /// </summary>
        private void DesactivarMenu()
        {
            BtnInicio.Style =
                (Style)FindResource("MenuButton");

            BtnReparaciones.Style =
                (Style)FindResource("MenuButton");

            BtnClientes.Style =
                (Style)FindResource("MenuButton");

            BtnInventario.Style =
                (Style)FindResource("MenuButton");

            BtnVentas.Style =
                (Style)FindResource("MenuButton");

            BtnCaja.Style =
                (Style)FindResource("MenuButton");

            BtnReportes.Style =
                (Style)FindResource("MenuButton");

            BtnConfiguracion.Style =
                (Style)FindResource("MenuButton");
        }

        /// <summary>
        /// The intake photo dialog of a new repair form is open: the left menu and "Cerrar sesión"
        /// are disabled so nothing replaces the form under the dialog.
        /// </summary>
        public void IniciarMostrarFormularioRecepcion(NuevaReparacionView vista)
        {
            HabilitarMenu(false);
        }

        /// <summary>
        /// Must follow each IniciarMostrarFormularioRecepcion call; otherwise the menu and logout
        /// stay disabled.
        /// </summary>
        public void FinalizarMostrarFormularioRecepcion(NuevaReparacionView vista)
        {
            HabilitarMenu(true);
        }

        private void HabilitarMenu(bool habilitado)
        {
            // The quick-access buttons are not in this list and stay enabled; BtnCerrarSesion is
            // included so that logout cannot start while the menu is locked.
            foreach (var boton in new[] { BtnInicio, BtnReparaciones, BtnClientes, BtnInventario,
                BtnVentas, BtnCaja, BtnReportes, BtnConfiguracion, BtnCerrarSesion })
            {
                boton.IsEnabled = habilitado;
            }
        }

        /// <summary>
        /// Uses the same lookup as in LoginWindow: a missing key or a blank value yields the
        /// Spanish default.
        /// </summary>
        private string ObtenerTexto(string clave, string predeterminado)
        {
            var valor = TryFindResource(clave);

            if (valor == null)
                return predeterminado;

            var texto = valor.ToString();
            return string.IsNullOrWhiteSpace(texto) ? predeterminado : texto;
        }
    }
}
