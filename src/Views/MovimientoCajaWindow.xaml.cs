/*
 * Runs a dialog that records a manual cash entry or withdrawal against one cash session. The
 * constructor reduces the movement type to "Entrada" or "Salida", and the Loaded handler fills the
 * user, session and currency labels and sets the title and icon for that type. On save, the checks
 * run in a fixed order and the first failure shows its message in the error panel and stops. When
 * every check passes, the movement is written through DatabaseService.RegistrarMovimientoCaja, and
 * DialogResult reports to the caller whether anything was recorded.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CalbeVio.Services;

namespace CalbeVio.Views
{
    public partial class MovimientoCajaWindow : Window
    {
        /// <summary>
        /// The cash session the movement belongs to. It is not checked here; GuardarMovimiento
        /// refuses to save while it is zero or negative.
        /// </summary>
        private readonly long sesionCajaId;
        /// <summary>
        /// After the constructor runs, this holds only "Entrada" or "Salida", so later comparisons
        /// can use plain equality.
        /// </summary>
        private readonly string tipoMovimiento;

        public MovimientoCajaWindow(long sesionCajaId, string tipoMovimiento)
        {
            InitializeComponent();

            this.sesionCajaId = sesionCajaId;
            this.tipoMovimiento = NormalizarTipo(tipoMovimiento);

            // Focus and text selection only take effect once the window is shown, so the labels
            // and the initial focus are set up in Loaded rather than here.
            Loaded += MovimientoCajaWindow_Loaded;
        }

        private void MovimientoCajaWindow_Loaded(object sender, RoutedEventArgs e)
        {
            CargarDatos();

            TxtMonto.Focus();
            TxtMonto.SelectAll();
        }

        private void CargarDatos()
        {
            // The display name falls back from NombreUsuario to Usuario and then to a fixed label,
            // so the field is never blank.
            string usuario = SesionUsuarioService.NombreUsuario;

            if (string.IsNullOrWhiteSpace(usuario))
            {
                usuario = SesionUsuarioService.Usuario;
            }

            if (string.IsNullOrWhiteSpace(usuario))
            {
                usuario = "Usuario";
            }

            LblUsuario.Text = usuario;
            LblSesion.Text = $"#{sesionCajaId}";

            // An empty setting becomes MXN; any value is trimmed and upper-cased, so " usd " shows
            // as "USD".
            string moneda = ConfiguracionService.ObtenerMoneda();

            if (string.IsNullOrWhiteSpace(moneda))
            {
                moneda = "MXN";
            }

            LblMoneda.Text = moneda.Trim().ToUpperInvariant();

            // Any type other than "Entrada" gets the withdrawal texts, icon and colours.
            // NormalizarTipo guarantees that this means "Salida".
            if (tipoMovimiento == "Entrada")
            {
                // The window title and the heading use the same localized resource, falling back
                // to the Spanish text when it is missing.
                Title = ObtenerRecursoTexto("CajaAgregarEntrada", "Agregar entrada");
                LblTitulo.Text = ObtenerRecursoTexto("CajaAgregarEntrada", "Agregar entrada");
                LblDescripcion.Text = "Registra efectivo que ingresa manualmente a la caja.";
                LblIcono.Text = "+";
                LblIcono.Foreground = new SolidColorBrush(Color.FromRgb(76, 211, 154));
                IconoMovimiento.BorderBrush = new SolidColorBrush(Color.FromRgb(44, 128, 100));
            }
            else
            {
                Title = ObtenerRecursoTexto("CajaAgregarSalida", "Agregar salida");
                LblTitulo.Text = ObtenerRecursoTexto("CajaAgregarSalida", "Agregar salida");
                LblDescripcion.Text = "Registra efectivo que sale manualmente de la caja.";
                LblIcono.Text = "−";
                LblIcono.Foreground = new SolidColorBrush(Color.FromRgb(255, 142, 158));
                IconoMovimiento.BorderBrush = new SolidColorBrush(Color.FromRgb(122, 49, 71));
            }
        }

        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            GuardarMovimiento();
        }

        private void GuardarMovimiento()
        {
            // The previous message is cleared first, so a failure left over from an earlier
            // attempt does not stay visible after this one passes.
            OcultarError();

            if (!SesionUsuarioService.HaySesionActiva)
            {
                MostrarError("No existe una sesión de usuario activa.");
                return;
            }

            if (sesionCajaId <= 0)
            {
                MostrarError("No existe una sesión de caja válida.");
                return;
            }

            // An amount that cannot be read and an amount that is zero or negative get separate
            // messages. In both cases the amount box is reselected so the next keystroke replaces
            // it.
            if (!IntentarObtenerMonto(TxtMonto.Text, out decimal monto))
            {
                MostrarError("Escribe un monto válido.");
                TxtMonto.Focus();
                TxtMonto.SelectAll();
                return;
            }

            if (monto <= 0)
            {
                MostrarError("El monto debe ser mayor a cero.");
                TxtMonto.Focus();
                TxtMonto.SelectAll();
                return;
            }

            string concepto = TxtConcepto.Text.Trim();

            if (string.IsNullOrWhiteSpace(concepto))
            {
                MostrarError("Escribe el concepto del movimiento.");
                TxtConcepto.Focus();
                return;
            }

            try
            {
                // Disabling the button stops a second click from registering the movement twice
                // while the database call runs. The finally block turns it back on so the user can
                // retry after a failure.
                BtnGuardar.IsEnabled = false;

                DatabaseService.RegistrarMovimientoCaja(
                    sesionCajaId,
                    SesionUsuarioService.UsuarioId,
                    tipoMovimiento,
                    concepto,
                    monto,
                    TxtNotas.Text.Trim());

                // Setting DialogResult to true is how the caller of ShowDialog learns that the
                // movement was stored.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // A failed write leaves the window open with the exception text in the error
                // panel. Nothing is reported as saved.
                MostrarError(ex.Message);
            }
            finally
            {
                BtnGuardar.IsEnabled = true;
            }
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            // False tells the caller that nothing was registered.
            DialogResult = false;
            Close();
        }

        private void TxtMonto_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter moves on to the concept field and is marked handled, so it does not reach any
            // default button.
            if (e.Key == Key.Enter)
            {
                TxtConcepto.Focus();
                e.Handled = true;
            }
        }

        private void TxtMonto_GotFocus(object sender, RoutedEventArgs e)
        {
            TxtMonto.SelectAll();
        }

        private void TxtMonto_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only digits, dots and commas can be typed, so a minus sign never gets in by
            // keyboard. IntentarObtenerMonto still checks the final text.
            e.Handled = !Regex.IsMatch(e.Text, @"^[0-9.,]+$");
        }

        private bool IntentarObtenerMonto(string texto, out decimal monto)
        {
            // The out value is set up front, so it holds 0 on every path that returns false.
            monto = 0;

            if (string.IsNullOrWhiteSpace(texto))
            {
                return false;
            }

            string limpio = texto.Trim();

            // Current culture goes first so a locale using comma as the decimal separator reads
            // "12,50" as 12.50. It is taken only when its thousands separators stand before groups
            // of three digits, so "12,5" under a dot-decimal culture reaches the fallback.
            if (decimal.TryParse(
                limpio,
                NumberStyles.Number,
                CultureInfo.CurrentCulture,
                out monto) &&
                MonedaService.SeparadoresDeMilesValidos(limpio, CultureInfo.CurrentCulture))
            {
                return true;
            }

            // The fallback turns every comma into a dot and parses invariantly, so "12,5" becomes
            // 12.5. Text with two commas, such as "1,2,3", becomes "1.2.3", which the invariant
            // parse rejects, and the method returns false.
            if (decimal.TryParse(
                limpio.Replace(",", "."),
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out monto))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The match trims and ignores case, so " salida " gives "Salida". Null, empty or any other
        /// text gives "Entrada".
        /// </summary>
        private string NormalizarTipo(string tipo)
        {
            if (string.Equals(
                tipo?.Trim(),
                "Salida",
                StringComparison.OrdinalIgnoreCase))
            {
                return "Salida";
            }

            return "Entrada";
        }

        /// <summary>
        /// TryFindResource looks through this window's resources and then the application's. A
        /// missing key, or a value that is blank after ToString, returns the supplied default.
        /// </summary>
        private string ObtenerRecursoTexto(string clave, string predeterminado)
        {
            object recurso = TryFindResource(clave);

            string valor = recurso?.ToString();

            if (!string.IsNullOrWhiteSpace(valor))
            {
                return valor;
            }

            return predeterminado;
        }

        /// <summary>
        /// Errors are shown inside the window instead of a message box, and they stay until
        /// OcultarError runs at the next save attempt.
        /// </summary>
        private void MostrarError(string mensaje)
        {
            LblError.Text = mensaje;
            PanelError.Visibility = Visibility.Visible;
        }

        private void OcultarError()
        {
            LblError.Text = "";
            PanelError.Visibility = Visibility.Collapsed;
        }
    }
}
