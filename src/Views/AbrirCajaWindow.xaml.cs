/*
 * Dialog that opens a cash register session for the logged-in user. Once loaded, it fills the
 * user, date and currency labels and puts focus on the opening amount. The button click or Enter
 * in the amount box runs AbrirCaja, which checks the user session and amount, then asks
 * DatabaseService for a new session id. A positive id is stored in SesionCajaId and the dialog
 * closes with DialogResult true; any failure keeps it open with a message in the error panel.
 */
using CalbeVio.Services;
using System;
using System.Windows;
using System.Windows.Input;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CalbeVio.Views
{
    public partial class AbrirCajaWindow : Window
    {
        /// <summary>
        /// Zero until an open is attempted; a true DialogResult is set only after this holds a
        /// positive id.
        /// </summary>
        public long SesionCajaId { get; private set; }

        public AbrirCajaWindow()
        {
            InitializeComponent();
            // Focus and selection are done in Loaded rather than the constructor, because the
            // window must be shown before focus can be given.
            Loaded += AbrirCajaWindow_Loaded;
        }

        private void AbrirCajaWindow_Loaded(object sender, RoutedEventArgs e)
        {
            CargarDatos();
            TxtFondoInicial.Focus();
            TxtFondoInicial.SelectAll();
        }

        private void CargarDatos()
        {
            // Falls back from the display name to the login name, then to the literal "Usuario".
            var usuario = SesionUsuarioService.NombreUsuario;
            if (string.IsNullOrWhiteSpace(usuario))
                usuario = SesionUsuarioService.Usuario;
            if (string.IsNullOrWhiteSpace(usuario))
                usuario = "Usuario";

            LblUsuario.Text = usuario;

            LblFechaHora.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm");

            // A blank setting shows "MXN"; a value such as " mxn " is trimmed and shown as "MXN".
            var moneda = ConfiguracionService.ObtenerMoneda();
            if (string.IsNullOrWhiteSpace(moneda))
                moneda = "MXN";

            LblMoneda.Text = moneda.Trim().ToUpperInvariant();
        }

        private void BtnAbrirCaja_Click(object sender, RoutedEventArgs e)
        {
            AbrirCaja();
        }

        private void AbrirCaja()
        {
            // Clears any earlier message so a retry never shows stale text.
            OcultarError();

            if (!SesionUsuarioService.HaySesionActiva)
            {
                MostrarError("No existe una sesión de usuario activa.");
                return;
            }

            if (!IntentarObtenerMonto(TxtFondoInicial.Text, out var fondoInicial))
            {
                MostrarError("Escribe un fondo inicial válido.");
                TxtFondoInicial.Focus();
                TxtFondoInicial.SelectAll();
                return;
            }

            // Needed even with the input filter, because pasted text can still carry a leading
            // minus sign that NumberStyles.Number accepts.
            if (fondoInicial < 0)
            {
                MostrarError("El fondo inicial no puede ser negativo.");
                TxtFondoInicial.Focus();
                TxtFondoInicial.SelectAll();
                return;
            }

            try
            {
                // Disabled during the database call to block a second click; finally re-enables it
                // on every path.
                BtnAbrirCaja.IsEnabled = false;

                SesionCajaId = DatabaseService.AbrirCaja(
                    SesionUsuarioService.UsuarioId,
                    fondoInicial,
                    TxtNotas.Text.Trim()
                );

                // A non-positive id is treated as failure, so the dialog stays open.
                if (SesionCajaId <= 0)
                {
                    MostrarError("No fue posible abrir la caja.");
                    return;
                }

                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Database errors are shown, not rethrown, so the user can correct the amount and
                // retry.
                MostrarError(ex.Message);
            }
            finally
            {
                BtnAbrirCaja.IsEnabled = true;
            }
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void TxtFondoInicial_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                AbrirCaja();
                // Marks the key as handled so it goes no further once the submit has run.
                e.Handled = true;
            }
        }

        private void TxtFondoInicial_GotFocus(object sender, RoutedEventArgs e)
        {
            TxtFondoInicial.SelectAll();
        }

        private void TxtFondoInicial_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Blocks typed characters other than digits, dot and comma, such as letters, spaces or
            // a minus sign.
            e.Handled = !Regex.IsMatch(e.Text, @"^[0-9.,]+$");
        }

        private bool IntentarObtenerMonto(string texto, out decimal monto)
        {
            // On every false return the out value is 0.
            monto = 0;

            if (string.IsNullOrWhiteSpace(texto))
                return false;

            var textoLimpio = texto.Trim();

            // Parsing tries the current culture first, then treats comma as the decimal point,
            // then dot as thousands and comma as decimal (es-ES); the first that succeeds wins, so
            // "1,500" in a dot-decimal culture reads as 1500, not 1.5. Thousands separators count
            // only before groups of three digits, so "12,5" there reads as 12.5.
            if (decimal.TryParse(textoLimpio, NumberStyles.Number, CultureInfo.CurrentCulture, out monto) &&
                MonedaService.SeparadoresDeMilesValidos(textoLimpio, CultureInfo.CurrentCulture))
                return true;

            if (decimal.TryParse(textoLimpio.Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out monto))
                return true;

            // This is reached when the comma swap fails. For example, "1.500,25" becomes
            // "1.500.25", which has two points, so this culture can then read it as 1500.25.
            var culturaComaDecimal = new CultureInfo("es-ES");

            if (decimal.TryParse(textoLimpio, NumberStyles.Number, culturaComaDecimal, out monto) &&
                MonedaService.SeparadoresDeMilesValidos(textoLimpio, culturaComaDecimal))
                return true;

            return false;
        }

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
