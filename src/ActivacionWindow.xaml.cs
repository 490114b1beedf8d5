/*
 * Collects a license key, activates it through the license service together with the application
 * version, and stores it on this computer. The window closes with DialogResult true only when both
 * the server activation and the local save succeed. The field _idiomaActual is the single language
 * state: the constructor loads it from configuration and normalizes it, the three language buttons
 * replace it, and AplicarTextos (fixed labels) and Traducir (status messages) both read it. While
 * a server call runs, every input, including the language buttons, is disabled, and a finally
 * block enables them again.
 */
using System;
using System.Windows;

using CalbeVio.Services;

namespace CalbeVio
{
    public partial class ActivacionWindow : Window
    {
        /// <summary>
        /// Sent with every activation request as the application version.
        /// </summary>
        private const string VersionApp = "2.0.0";

        /// <summary>
        /// Always one of "es", "en" or "pt"; Traducir and AplicarTextos fall back to Spanish for
        /// anything else.
        /// </summary>
        private string _idiomaActual = "es";

        public ActivacionWindow()
        {
            InitializeComponent();

            // Order matters: AplicarTextos reads _idiomaActual, so the stored language is loaded
            // first, and the default "es" stays if loading fails.
            CargarIdiomaInicial();
            AplicarTextos();
        }

        /// <summary>
        /// Any exception from reading the configuration is swallowed and leaves the window in
        /// Spanish, so a broken configuration does not stop the window from opening.
        /// </summary>
        private void CargarIdiomaInicial()
        {
            try
            {
                var idioma = ConfiguracionService.ObtenerIdioma();
                _idiomaActual = NormalizarIdioma(idioma);
            }
            catch
            {
                _idiomaActual = "es";
            }
        }

        /// <summary>
        /// Reduces any stored language string to one of the three supported codes by prefix: "
        /// EN-us " becomes "en-us" and then "en", "pt-BR" becomes "pt", and null, blank or an
        /// unknown value such as "fr" becomes "es".
        /// </summary>
        private static string NormalizarIdioma(string idioma)
        {
            if (string.IsNullOrWhiteSpace(idioma))
                return "es";

            var valor = idioma.Trim().ToLowerInvariant();

            if (valor.StartsWith("en"))
                return "en";

            if (valor.StartsWith("pt"))
                return "pt";

            return "es";
        }

        private void BtnEspanol_Click(object sender, RoutedEventArgs e)
        {
            CambiarIdioma("es");
        }

        private void BtnEnglish_Click(object sender, RoutedEventArgs e)
        {
            CambiarIdioma("en");
        }

        private void BtnPortugues_Click(object sender, RoutedEventArgs e)
        {
            CambiarIdioma("pt");
        }

        /// <summary>
        /// The local field is set before the shared dictionary change, so this window's own
        /// hardcoded texts switch language even when LanguageManager throws.
        /// </summary>
        private void CambiarIdioma(string idioma)
        {
            _idiomaActual = idioma;

            try
            {
                LanguageManager.ChangeLanguage(idioma);
            }
            catch
            {
                // Si no se puede cambiar el diccionario, la ventana continúa.
            }

            AplicarTextos();
        }

        /// <summary>
        /// Writes the fixed labels for the current language; any code other than "en" or "pt" gets
        /// the Spanish set.
        /// </summary>
        private void AplicarTextos()
        {
            switch (_idiomaActual)
            {
                case "en":
                    TxtTitulo.Text = "Activate CALBEVIO";
                    TxtDescripcion.Text = "Enter your permanent license to activate this computer.";
                    TxtEtiquetaLicencia.Text = "License";
                    BtnActivar.Content = "ACTIVATE LICENSE";
                    TxtInfoPermanente.Text = "Permanent license • 1 computer per license";
                    break;

                case "pt":
                    TxtTitulo.Text = "Ativar CALBEVIO";
                    TxtDescripcion.Text = "Digite sua licença permanente para ativar este computador.";
                    TxtEtiquetaLicencia.Text = "Licença";
                    BtnActivar.Content = "ATIVAR LICENÇA";
                    TxtInfoPermanente.Text = "Licença permanente • 1 computador por licença";
                    break;

                default:
                    TxtTitulo.Text = "Activar CALBEVIO";
                    TxtDescripcion.Text = "Introduce tu licencia permanente para activar este equipo.";
                    TxtEtiquetaLicencia.Text = "Licencia";
                    BtnActivar.Content = "ACTIVAR LICENCIA";
                    TxtInfoPermanente.Text = "Licencia permanente • 1 equipo por licencia";
                    break;
            }

            // Clearing the status line means a language change wipes any earlier message instead
            // of leaving it in the old language.
            TxtEstado.Text = "";
        }

        /// <summary>
        /// As an async void event handler, every failure of the awaited call has to be caught here.
        /// The steps are input check, lock, server activation, error mapping, local save,
        /// confirmation and close.
        /// </summary>
        private async void BtnActivar_Click(object sender, RoutedEventArgs e)
        {
            // Spaces around a pasted key are removed before it is checked and sent; an empty or
            // all-space key stops here without contacting the server.
            var clave = TxtLicencia.Text.Trim();

            if (string.IsNullOrWhiteSpace(clave))
            {
                MostrarEstado(
                    Traducir(
                        "Escribe tu licencia.",
                        "Enter your license.",
                        "Digite sua licença."),
                    false);

                TxtLicencia.Focus();
                return;
            }

            // Locking before the await stops a second click from starting a parallel activation
            // and stops a language switch from clearing the "verifying" message.
            BloquearControles(true);

            MostrarEstado(
                Traducir(
                    "Verificando licencia...",
                    "Verifying license...",
                    "Verificando licença..."),
                true);

            try
            {
                var respuesta = await LicenciaService.ActivarAsync(
                    clave,
                    VersionApp);

                // A server rejection returns early; the finally block still enables the controls
                // again so the user can correct the key.
                if (!respuesta.Ok)
                {
                    MostrarErrorServidor(respuesta);
                    return;
                }

                // The key is only persisted after the server accepted it. If saving fails, the
                // window stays open without DialogResult, so the caller treats activation as not
                // completed even though the server call succeeded.
                var guardada = LicenciaLocalService.GuardarLicencia(clave);

                if (!guardada)
                {
                    MostrarEstado(
                        Traducir(
                            "La licencia fue activada, pero no pudo guardarse en este equipo.",
                            "The license was activated, but it could not be saved on this computer.",
                            "A licença foi ativada, mas não pôde ser salva neste computador."),
                        false);

                    return;
                }

                MostrarEstado(
                    Traducir(
                        "Licencia activada correctamente.",
                        "License activated successfully.",
                        "Licença ativada com sucesso."),
                    true);

                MessageBox.Show(
                    Traducir(
                        "CALBEVIO fue activado correctamente en este equipo.",
                        "CALBEVIO was successfully activated on this computer.",
                        "CALBEVIO foi ativado com sucesso neste computador."),
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // True here is what the caller of ShowDialog receives as a successful activation.
                DialogResult = true;
                Close();
            }
            catch
            {
                // Any exception, from the network call or the local save, ends here with a generic
                // message; its details are not shown.
                MostrarEstado(
                    Traducir(
                        "No fue posible completar la activación.",
                        "The activation could not be completed.",
                        "Não foi possível concluir a ativação."),
                    false);
            }
            finally
            {
                // Runs on every path, including the early returns above and after the window has
                // been closed.
                BloquearControles(false);
            }
        }

        /// <summary>
        /// Maps a known server error code to a fixed translated message. For an unknown code the
        /// server's own Mensaje is shown as received, and a generic translated text is used only
        /// when that message is blank. For example, "LICENCIA_EN_USO" yields the "already activated
        /// on another computer" text whatever Mensaje holds.
        /// </summary>
        private void MostrarErrorServidor(
            RespuestaLicencia respuesta)
        {
            var mensaje = respuesta.Codigo switch
            {
                "LICENCIA_INVALIDA" => Traducir(
                    "La licencia introducida no es válida.",
                    "The license entered is not valid.",
                    "A licença informada não é válida."),

                "LICENCIA_EN_USO" => Traducir(
                    "Esta licencia ya está activada en otro equipo. Solicita la liberación del dispositivo anterior.",
                    "This license is already activated on another computer. Request the release of the previous device.",
                    "Esta licença já está ativada em outro computador. Solicite a liberação do dispositivo anterior."),

                "LICENCIA_BLOQUEADA" => Traducir(
                    "Esta licencia se encuentra bloqueada. Contacta con soporte.",
                    "This license is blocked. Contact support.",
                    "Esta licença está bloqueada. Entre em contato com o suporte."),

                "LICENCIA_REVOCADA" => Traducir(
                    "Esta licencia ya no se encuentra disponible.",
                    "This license is no longer available.",
                    "Esta licença não está mais disponível."),

                "DISPOSITIVO_INVALIDO" => Traducir(
                    "No fue posible identificar correctamente este equipo.",
                    "This computer could not be identified correctly.",
                    "Não foi possível identificar corretamente este computador."),

                "SIN_CONEXION" => Traducir(
                    "No fue posible conectar con el servidor de licencias. Comprueba tu conexión a Internet.",
                    "Could not connect to the license server. Check your Internet connection.",
                    "Não foi possível conectar ao servidor de licenças. Verifique sua conexão com a Internet."),

                _ => string.IsNullOrWhiteSpace(respuesta.Mensaje)
                    ? Traducir(
                        "No fue posible activar la licencia.",
                        "The license could not be activated.",
                        "Não foi possível ativar a licença.")
                    : respuesta.Mensaje
            };

            MostrarEstado(
                mensaje,
                false);
        }

        /// <summary>
        /// Enables or disables the key box, the activate button and the three language buttons
        /// together.
        /// </summary>
        private void BloquearControles(bool bloqueado)
        {
            BtnActivar.IsEnabled = !bloqueado;
            TxtLicencia.IsEnabled = !bloqueado;

            BtnEspanol.IsEnabled = !bloqueado;
            BtnEnglish.IsEnabled = !bloqueado;
            BtnPortugues.IsEnabled = !bloqueado;
        }

        /// <summary>
        /// Every status message, success or error, goes to the same TextBlock that AplicarTextos
        /// clears.
        /// </summary>
        private void MostrarEstado(
            string mensaje,
            bool correcto)
        {
            TxtEstado.Text = mensaje;
        }

        /// <summary>
        /// Picks one of three ready-made texts by _idiomaActual, defaulting to Spanish, so callers
        /// pass all translations inline instead of looking up resources.
        /// </summary>
        private string Traducir(
            string espanol,
            string ingles,
            string portugues)
        {
            return _idiomaActual switch
            {
                "en" => ingles,
                "pt" => portugues,
                _ => espanol
            };
        }
    }
}
