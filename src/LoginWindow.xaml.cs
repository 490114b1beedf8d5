/*
 * Collects a username and password, checks them through DatabaseService.ValidarUsuario and, for an
 * existing active account, records it with SesionUsuarioService and closes with DialogResult true,
 * which a caller of ShowDialog reads as a successful login. It also lets the user pick the
 * interface language, restoring the saved choice on load and saving a new one on change. The
 * password is held in two controls, a masked box and a plain text box, and the show-password
 * checkbox keeps them in step so that whichever box is visible holds the current value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalbeVio.Services;

namespace CalbeVio
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// True only while CargarIdiomaActual sets the combo box selection, so
        /// CmbIdioma_SelectionChanged ignores that programmatic change instead of saving the
        /// language it has just read back.
        /// </summary>
        private bool cargandoIdioma;

        public LoginWindow()
        {
            InitializeComponent();

            // Language and focus work waits for Loaded so the named controls exist and the window
            // can take keyboard focus.
            Loaded += LoginWindow_Loaded;
        }

        private void LoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            CargarIdiomaActual();
            TxtUsuario.Focus();
        }

        private void CargarIdiomaActual()
        {
            cargandoIdioma = true;

            try
            {
                var idioma = ConfiguracionService.ObtenerIdioma();

                // Any stored value other than the three supported codes, including null or an
                // empty string, falls back to Spanish before it is applied.
                if (idioma != "es" &&
                    idioma != "en" &&
                    idioma != "pt")
                {
                    idioma = "es";
                }

                LanguageManager.ChangeLanguage(idioma);

                // Selects the combo item whose Tag matches the code, ignoring case; if no item
                // matches, the selection is left as it is.
                foreach (var item in CmbIdioma.Items)
                {
                    if (item is ComboBoxItem comboItem &&
                        string.Equals(comboItem.Tag?.ToString() ?? "",
                            idioma,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        CmbIdioma.SelectedItem = comboItem;
                        break;
                    }
                }
            }
            finally
            {
                // Reset in finally so that an exception from the service or the selection does not
                // leave later user choices ignored.
                cargandoIdioma = false;
            }
        }

        private void CmbIdioma_SelectionChanged(object sender,
            SelectionChangedEventArgs e)
        {
            if (cargandoIdioma)
                return;

            // A cleared selection or an item that is not a ComboBoxItem is ignored.
            if (CmbIdioma.SelectedItem is not ComboBoxItem itemSeleccionado)
                return;

            // A missing Tag becomes Spanish and any other unsupported Tag is forced to Spanish
            // below, so only es, en or pt reach the services.
            var idioma =
                itemSeleccionado.Tag?.ToString() ?? "es";

            if (idioma != "es" &&
                idioma != "en" &&
                idioma != "pt")
            {
                idioma = "es";
            }

            try
            {
                // The language is applied before it is saved, so if ChangeLanguage throws,
                // GuardarIdioma is skipped and the stored choice stays unchanged; the error
                // appears in the window's error panel.
                LanguageManager.ChangeLanguage(idioma);
                ConfiguracionService.GuardarIdioma(idioma);

                OcultarError();
            }
            catch (Exception ex)
            {
                MostrarError(
                    "No fue posible cambiar el idioma.\n\n" +
                    ex.Message);
            }
        }

        private void BtnIniciarSesion_Click(object sender,
            RoutedEventArgs e)
        {
            IniciarSesion();
        }

        private void IniciarSesion()
        {
            // Clears any earlier message so each attempt shows only its own outcome.
            OcultarError();

            // Only the username is trimmed: " admin " is checked as "admin", while the password is
            // passed exactly as typed; a password made only of spaces is still rejected below.
            var usuario = TxtUsuario.Text.Trim();
            var passwordTexto = ObtenerPassword();

            if (string.IsNullOrWhiteSpace(usuario))
            {
                MostrarError(
                    ObtenerTexto(
                        "UsuarioErrorUsuario",
                        "Escribe tu nombre de usuario."));

                TxtUsuario.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(passwordTexto))
            {
                MostrarError(
                    ObtenerTexto(
                        "UsuarioErrorPassword",
                        "Escribe tu contraseña."));

                EnfocarPassword();
                return;
            }

            try
            {
                // The button stays disabled while the lookup runs; the finally block re-enables it
                // on every exit, including the early returns for bad credentials or an inactive
                // account.
                BtnIniciarSesion.IsEnabled = false;

                var usuarioEncontrado = DatabaseService.ValidarUsuario(
                    usuario,
                    passwordTexto);

                // Null means no account matched the pair; the password fields are emptied and
                // refocused for another try, and the username is kept.
                if (usuarioEncontrado == null)
                {
                    MostrarError(
                        ObtenerTexto(
                            "UsuarioCredencialesIncorrectas",
                            "Usuario o contraseña incorrectos."));

                    LimpiarPassword();
                    return;
                }

                // An account that exists but is not Activo is refused in the same way, and no
                // session is started.
                if (!usuarioEncontrado.Activo)
                {
                    MostrarError(
                        ObtenerTexto(
                            "UsuarioCuentaDesactivada",
                            "Esta cuenta se encuentra desactivada."));

                    LimpiarPassword();
                    return;
                }

                // The session is recorded first, so the caller that sees DialogResult true can
                // read the logged-in user from SesionUsuarioService.
                SesionUsuarioService.IniciarSesion(usuarioEncontrado);

                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Exceptions from validation or session start are shown as the localized heading
                // followed by the exception message.
                MostrarError(
                    ObtenerTexto(
                        "UsuarioErrorLogin",
                        "No fue posible iniciar sesión.") +
                    "\n\n" + ex.Message);
            }
            finally
            {
                BtnIniciarSesion.IsEnabled = true;
            }
        }

        private string ObtenerPassword()
        {
            // IsChecked is compared with true so that a null state reads the masked box.
            if (ChkMostrarPassword.IsChecked == true)
                return TxtPasswordVisible.Text;

            return TxtPassword.Password;
        }

        private void LimpiarPassword()
        {
            TxtPassword.Clear();
            TxtPasswordVisible.Clear();

            EnfocarPassword();
        }

        private void EnfocarPassword()
        {
            // Chooses the box by its visibility, which matches the state the checkbox handlers
            // leave behind.
            if (TxtPassword.Visibility == Visibility.Visible)
            {
                TxtPassword.Focus();
            }
            else
            {
                TxtPasswordVisible.Focus();
            }
        }

        private void ChkMostrarPassword_Checked(object sender,
            RoutedEventArgs e)
        {
            // Copies the masked value into the visible box before swapping them so the text
            // survives the toggle; the caret is then moved to the end.
            TxtPasswordVisible.Text = TxtPassword.Password;

            TxtPassword.Visibility = Visibility.Collapsed;
            TxtPasswordVisible.Visibility = Visibility.Visible;

            TxtPasswordVisible.Focus();
            TxtPasswordVisible.CaretIndex = TxtPasswordVisible.Text.Length;
        }

        private void ChkMostrarPassword_Unchecked(object sender,
            RoutedEventArgs e)
        {
            // Copies the value back the other way, so edits made while the text was visible are
            // kept.
            TxtPassword.Password = TxtPasswordVisible.Text;

            TxtPasswordVisible.Visibility = Visibility.Collapsed;
            TxtPassword.Visibility = Visibility.Visible;

            TxtPassword.Focus();
        }

        private void TxtUsuario_KeyDown(object sender,
            KeyEventArgs e)
        {
            // Enter in the username field moves to whichever password box is showing instead of
            // submitting; Handled stops further processing of the key.
            if (e.Key == Key.Enter)
            {
                EnfocarPassword();
                e.Handled = true;
            }
        }

        private void TxtPassword_KeyDown(object sender,
            KeyEventArgs e)
        {
            // Enter in either password box submits through the same path as the button.
            if (e.Key == Key.Enter)
            {
                IniciarSesion();
                e.Handled = true;
            }
        }

        private void TxtPasswordVisible_KeyDown(object sender,
            KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                IniciarSesion();
                e.Handled = true;
            }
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

        private string ObtenerTexto(string clave,
            string predeterminado)
        {
            // Looks the key up in the resources reachable from this window; a missing key, or a
            // value that is null, empty or whitespace as text, yields the Spanish default, so a
            // message still appears when no localized resource is found.
            var valor = TryFindResource(clave);

            if (valor == null)
                return predeterminado;

            var texto = valor.ToString();

            return string.IsNullOrWhiteSpace(texto)
                ? predeterminado
                : texto;
        }
    }
}
