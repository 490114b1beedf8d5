/*
 * First-run form that creates the initial account with the Administrador role, logs it in through
 * ValidarUsuario and starts the session before closing with DialogResult true. A language combo
 * box applies and saves the chosen language; cargandoIdioma stops the stored value selected on
 * load from being written back. Each password lives in two controls, a masked PasswordBox and a
 * plain TextBox, and a checkbox chooses which is shown. Change handlers copy between them under
 * sincronizandoPassword so one copy does not trigger the reverse copy. Messages come from
 * resources by key, with Spanish fallbacks.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using CalbeVio.Services;

namespace CalbeVio
{
    public partial class CrearAdministradorWindow : Window
    {
        /// <summary>
        /// True while code is copying between a PasswordBox and its visible TextBox; the change
        /// handlers return early while it is set.
        /// </summary>
        private bool sincronizandoPassword;
        /// <summary>
        /// True while the combo box is being set to the stored language, so
        /// CmbIdioma_SelectionChanged ignores that programmatic selection.
        /// </summary>
        private bool cargandoIdioma;

        public CrearAdministradorWindow()
        {
            InitializeComponent();

            // Focus can only move to the name box once the window is loaded, so that step and the
            // language setup run on Loaded.
            Loaded += CrearAdministradorWindow_Loaded;
        }

        private void CrearAdministradorWindow_Loaded(
            object sender,
            RoutedEventArgs e)
        {
            CargarIdiomaActual();
            TxtNombre.Focus();
        }

        /// <summary>
        /// Applies the stored language and selects the matching combo item. Unlike the activation
        /// window, this requires an exact code: "en-US" is not one of the three values and falls
        /// back to "es". If no item's Tag matches, the selection is left unchanged.
        /// </summary>
        private void CargarIdiomaActual()
        {
            cargandoIdioma = true;

            try
            {
                var idiomaActual =
                    ConfiguracionService.ObtenerIdioma();

                if (idiomaActual != "es" && idiomaActual != "en" && idiomaActual != "pt")
                    idiomaActual = "es";

                LanguageManager.ChangeLanguage(idiomaActual);

                foreach (var item in CmbIdioma.Items)
                {
                    if (item is not ComboBoxItem comboItem)
                        continue;

                    var etiqueta =
                        comboItem.Tag?.ToString() ?? "";

                    // Tags are compared ignoring case, so a Tag of "EN" still matches "en".
                    if (string.Equals(
                        etiqueta,
                        idiomaActual,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        CmbIdioma.SelectedItem = comboItem;
                        break;
                    }
                }
            }
            finally
            {
                // Reset in finally so a failure while loading cannot leave the combo box ignoring
                // user changes for good.
                cargandoIdioma = false;
            }
        }

        /// <summary>
        /// Applies the user's choice at once and saves it, so later reads through
        /// ConfiguracionService.ObtenerIdioma return it.
        /// </summary>
        private void CmbIdioma_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            if (cargandoIdioma)
                return;

            if (CmbIdioma.SelectedItem is not ComboBoxItem itemSeleccionado)
                return;

            // A missing Tag or an unsupported value becomes "es".
            var idiomaSeleccionado =
                itemSeleccionado.Tag?.ToString() ?? "es";

            if (idiomaSeleccionado != "es" && idiomaSeleccionado != "en" && idiomaSeleccionado != "pt")
                idiomaSeleccionado = "es";

            try
            {
                LanguageManager.ChangeLanguage(idiomaSeleccionado);

                ConfiguracionService.GuardarIdioma(idiomaSeleccionado);

                OcultarError();
            }
            catch (Exception ex)
            {
                MostrarError(
                    "No fue posible cambiar el idioma.\n\n" +
                    ex.Message);
            }
        }

        /// <summary>
        /// Validates the fields in a fixed order and stops at the first failure, showing its
        /// message and focusing the offending control.
        /// </summary>
        private void BtnCrearAdministrador_Click(
            object sender,
            RoutedEventArgs e)
        {
            OcultarError();

            // Name and user are trimmed, the passwords are not, so spaces inside or around a
            // password count toward its length.
            var nombre = TxtNombre.Text.Trim();
            var usuario = TxtUsuario.Text.Trim();
            var password = ObtenerPassword();
            var confirmarPassword = ObtenerConfirmacionPassword();

            if (string.IsNullOrWhiteSpace(nombre))
            {
                MostrarError(
                    ObtenerTexto(
                        "UsuarioErrorNombre",
                        "Escribe el nombre completo."));

                TxtNombre.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(usuario))
            {
                MostrarError(
                    ObtenerTexto(
                        "UsuarioErrorUsuario",
                        "Escribe un nombre de usuario."));

                TxtUsuario.Focus();
                return;
            }

            // Length is checked after trimming: " ab " becomes "ab", 2 characters, and is
            // rejected.
            if (usuario.Length < 3)
            {
                MostrarError(
                    ObtenerTexto(
                        "UsuarioErrorUsuarioCorto",
                        "El usuario debe tener al menos 3 caracteres."));

                TxtUsuario.Focus();
                return;
            }

            // A password made only of spaces is rejected here as empty before it reaches the
            // length check.
            if (string.IsNullOrWhiteSpace(password))
            {
                MostrarError(
                    ObtenerTexto(
                        "UsuarioErrorPassword",
                        "Escribe una contraseña."));

                EnfocarPassword();
                return;
            }

            if (password.Length < 6)
            {
                MostrarError(
                    ObtenerTexto(
                        "UsuarioErrorPasswordCorto",
                        "La contraseña debe tener al menos 6 caracteres."));

                EnfocarPassword();
                return;
            }

            // Ordinal string comparison, so a difference only in letter case counts as a mismatch.
            if (password != confirmarPassword)
            {
                MostrarError(
                    ObtenerTexto(
                        "UsuarioErrorPasswordNoCoincide",
                        "Las contraseñas no coinciden."));

                EnfocarConfirmacionPassword();
                return;
            }

            try
            {
                // Enabled again in the finally block whatever the outcome, including the error
                // returns below.
                BtnCrearAdministrador.IsEnabled = false;

                // Si no existe ningún usuario, el primero debe ser administrador.
                var administrador = new UsuarioRegistro
                {
                    Nombre = nombre,
                    Usuario = usuario,
                    Rol = "Administrador",
                    Activo = true
                };

                // GuardarUsuario receives the plain password separately from the record; a result
                // of zero or less is treated as failure.
                var idAdministrador = DatabaseService.GuardarUsuario(
                    administrador,
                    password);

                if (idAdministrador <= 0)
                {
                    MostrarError(
                        ObtenerTexto(
                            "UsuarioErrorCrear",
                            "No fue posible crear el administrador."));

                    return;
                }

                // Validating the same credentials both proves they work and yields the user object
                // the session needs.
                var usuarioCreado =
                    DatabaseService.ValidarUsuario(usuario, password);

                if (usuarioCreado == null)
                {
                    MostrarError(
                        ObtenerTexto(
                            "UsuarioErrorInicioAutomatico",
                            "El usuario fue creado, pero no fue posible iniciar sesión automáticamente."));

                    return;
                }

                // The session must be started before closing, because startup refuses to continue
                // without an active session even when this dialog returns true.
                SesionUsuarioService.IniciarSesion(usuarioCreado);

                DialogResult = true;
                Close();
            }
            catch (InvalidOperationException ex)
            {
                // Messages of InvalidOperationException and ArgumentException are shown as they
                // are, without the generic prefix used for other exceptions below.
                MostrarError(ex.Message);
            }
            catch (ArgumentException ex)
            {
                MostrarError(ex.Message);
            }
            catch (Exception ex)
            {
                MostrarError(
                    ObtenerTexto(
                        "UsuarioErrorGeneral",
                        "Ocurrió un error al crear el administrador.")
                    + "\n\n" + ex.Message);
            }
            finally
            {
                BtnCrearAdministrador.IsEnabled = true;
            }
        }

        /// <summary>
        /// When showing, the masked values are copied into the visible boxes; when hiding, the
        /// visible text is copied back, so the pair that was edited last holds the value. The flag
        /// keeps these copies from firing the reverse handlers.
        /// </summary>
        private void ChkMostrarPassword_Changed(
            object sender,
            RoutedEventArgs e)
        {
            sincronizandoPassword = true;

            try
            {
                if (ChkMostrarPassword.IsChecked == true)
                {
                    TxtPasswordVisible.Text = TxtPassword.Password;
                    TxtConfirmarPasswordVisible.Text = TxtConfirmarPassword.Password;

                    TxtPassword.Visibility = Visibility.Collapsed;
                    TxtConfirmarPassword.Visibility = Visibility.Collapsed;

                    TxtPasswordVisible.Visibility = Visibility.Visible;
                    TxtConfirmarPasswordVisible.Visibility = Visibility.Visible;
                }
                else
                {
                    TxtPassword.Password = TxtPasswordVisible.Text;
                    TxtConfirmarPassword.Password = TxtConfirmarPasswordVisible.Text;

                    TxtPasswordVisible.Visibility = Visibility.Collapsed;
                    TxtConfirmarPasswordVisible.Visibility = Visibility.Collapsed;

                    TxtPassword.Visibility = Visibility.Visible;
                    TxtConfirmarPassword.Visibility = Visibility.Visible;
                }
            }
            finally
            {
                sincronizandoPassword = false;
            }
        }

        /// <summary>
        /// Copies a masked-box edit into the visible box only while visible mode is on; otherwise
        /// the visible box is brought up to date when the checkbox is toggled.
        /// </summary>
        private void TxtPassword_PasswordChanged(
            object sender,
            RoutedEventArgs e)
        {
            if (sincronizandoPassword)
                return;

            if (ChkMostrarPassword.IsChecked == true)
            {
                sincronizandoPassword = true;
                TxtPasswordVisible.Text = TxtPassword.Password;
                sincronizandoPassword = false;
            }
        }

        private void TxtConfirmarPassword_PasswordChanged(
            object sender,
            RoutedEventArgs e)
        {
            if (sincronizandoPassword)
                return;

            if (ChkMostrarPassword.IsChecked == true)
            {
                sincronizandoPassword = true;
                TxtConfirmarPasswordVisible.Text = TxtConfirmarPassword.Password;
                sincronizandoPassword = false;
            }
        }

        /// <summary>
        /// Every edit in the visible box is copied to the masked box at once, whichever mode is on.
        /// </summary>
        private void TxtPasswordVisible_TextChanged(
            object sender,
            TextChangedEventArgs e)
        {
            if (sincronizandoPassword)
                return;

            sincronizandoPassword = true;
            TxtPassword.Password = TxtPasswordVisible.Text;
            sincronizandoPassword = false;
        }

        private void TxtConfirmarPasswordVisible_TextChanged(
            object sender,
            TextChangedEventArgs e)
        {
            if (sincronizandoPassword)
                return;

            sincronizandoPassword = true;
            TxtConfirmarPassword.Password = TxtConfirmarPasswordVisible.Text;
            sincronizandoPassword = false;
        }

        /// <summary>
        /// Reads from whichever control the checkbox currently shows, since that is the one the
        /// user typed into.
        /// </summary>
        private string ObtenerPassword()
        {
            return ChkMostrarPassword.IsChecked == true
                ? TxtPasswordVisible.Text
                : TxtPassword.Password;
        }

        private string ObtenerConfirmacionPassword()
        {
            return ChkMostrarPassword.IsChecked == true
                ? TxtConfirmarPasswordVisible.Text
                : TxtConfirmarPassword.Password;
        }

        /// <summary>
        /// Focus goes to the shown control of the pair, matching what ObtenerPassword reads.
        /// </summary>
        private void EnfocarPassword()
        {
            if (ChkMostrarPassword.IsChecked == true)
                TxtPasswordVisible.Focus();
            else
                TxtPassword.Focus();
        }

        private void EnfocarConfirmacionPassword()
        {
            if (ChkMostrarPassword.IsChecked == true)
                TxtConfirmarPasswordVisible.Focus();
            else
                TxtConfirmarPassword.Focus();
        }

        /// <summary>
        /// The panel stays visible until OcultarError runs, which happens at the start of every
        /// create attempt and after a successful language change.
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

        /// <summary>
        /// Looks up a resource by key through TryFindResource. A missing resource, or one whose
        /// text is blank, yields the given Spanish fallback; for example, an absent
        /// "UsuarioErrorNombre" shows "Escribe el nombre completo.".
        /// </summary>
        private string ObtenerTexto(
            string clave,
            string predeterminado)
        {
            var resource = TryFindResource(clave);

            if (resource == null)
                return predeterminado;

            var texto = resource.ToString();

            return string.IsNullOrWhiteSpace(texto)
                ? predeterminado
                : texto;
        }
    }
}
