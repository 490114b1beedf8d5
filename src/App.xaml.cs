/*
 * Runs the startup sequence: initialize the database, apply the stored language, make sure this
 * computer holds a valid license, then either create the first administrator or log in, and only
 * then show the main window. A failed license check, a cancelled dialog, a missing session or any
 * exception leads to Shutdown. ComprobarLicenciaAsync combines local checks on the stored license
 * with a server validation. Depending on the error code, it keeps the license, discards it and
 * asks for a new one, or stops.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

using CalbeVio.Services;

namespace CalbeVio
{
    public partial class App : Application
    {
        /// <summary>
        /// Async void override; the license check is awaited before any login window, and one try
        /// covers the whole sequence so an exception at any step shows its message and shuts down.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            try
            {
                // Initialized first because ExisteAlgunUsuario below and the administrator dialog
                // both go through DatabaseService.
                DatabaseService.Inicializar();
                LanguageManager.ChangeLanguage(ConfiguracionService.ObtenerIdioma());

                var licenciaValida = await ComprobarLicenciaAsync();

                if (!licenciaValida)
                {
                    Shutdown();
                    return;
                }

                bool accesoCorrecto;

                // With no users at all the first-run form creates an administrator; otherwise the
                // normal login form is shown.
                if (!DatabaseService.ExisteAlgunUsuario())
                {
                    var ventanaCrearAdministrador = new CrearAdministradorWindow();

                    accesoCorrecto = ventanaCrearAdministrador.ShowDialog() == true;
                }
                else
                {
                    var ventanaLogin = new LoginWindow();

                    accesoCorrecto = ventanaLogin.ShowDialog() == true;
                }

                // Both conditions are required: the dialog must report success and a session must
                // actually exist, so a dialog returning true without starting a session still ends
                // the application.
                if (!accesoCorrecto || !SesionUsuarioService.HaySesionActiva)
                {
                    Shutdown();
                    return;
                }

                var ventanaPrincipal = new MainWindow();

                // WPF makes the first window created the application's MainWindow, which here
                // would be one of the dialogs, so the real main window is assigned explicitly.
                MainWindow = ventanaPrincipal;

                ventanaPrincipal.Show();

                // From this point on, closing the main window ends the application.
                ShutdownMode = ShutdownMode.OnMainWindowClose;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "No fue posible iniciar CALBEVIO.\n\n" + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                Shutdown();
            }
        }

        /// <summary>
        /// Returns true only when the server confirms the stored license or the activation dialog
        /// succeeds. Local problems (no saved license, a license bound to another computer, an
        /// empty key) discard it and open activation. Otherwise the server answer is handled by
        /// error code, and a license just activated through the dialog is not validated again here.
        /// </summary>
        private async Task<bool> ComprobarLicenciaAsync()
        {
            if (!LicenciaLocalService.ExisteLicenciaGuardada())
            {
                return MostrarVentanaActivacion();
            }

            if (!LicenciaLocalService.PerteneceAEsteEquipo())
            {
                // La instalación copiada o manipulada se descarta automáticamente.
                LicenciaLocalService.EliminarLicencia();

                return MostrarVentanaActivacion();
            }

            // Even a license that passed the device check is discarded if its stored key is empty.
            var licencia = LicenciaLocalService.ObtenerLicencia();

            if (string.IsNullOrWhiteSpace(licencia))
            {
                LicenciaLocalService.EliminarLicencia();

                return MostrarVentanaActivacion();
            }

            var respuesta = await LicenciaService.ValidarAsync(licencia);

            if (respuesta.Ok)
            {
                return true;
            }

            // Blocked and revoked licenses stop startup but stay stored, so the next start asks
            // the server again instead of offering activation.
            if (respuesta.Codigo == "LICENCIA_BLOQUEADA")
            {
                MessageBox.Show(
                    ObtenerTexto(
                        "Esta licencia se encuentra bloqueada.\n\nContacta con soporte.",
                        "This license is blocked.\n\nContact support.",
                        "Esta licença está bloqueada.\n\nEntre em contato com o suporte."),
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return false;
            }

            if (respuesta.Codigo == "LICENCIA_REVOCADA")
            {
                MessageBox.Show(
                    ObtenerTexto(
                        "Esta licencia ya no se encuentra disponible.",
                        "This license is no longer available.",
                        "Esta licença não está mais disponível."),
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return false;
            }

            if (respuesta.Codigo == "DISPOSITIVO_NO_AUTORIZADO" ||
                respuesta.Codigo == "LICENCIA_NO_ACTIVADA" ||
                respuesta.Codigo == "LICENCIA_INVALIDA")
            {
                // La licencia ya no es válida para este equipo: se elimina localmente y se solicita una nueva.
                LicenciaLocalService.EliminarLicencia();

                MessageBox.Show(
                    ObtenerTexto(
                        "La activación de este equipo ya no es válida.\n\nIntroduce una licencia válida para continuar.",
                        "The activation for this computer is no longer valid.\n\nEnter a valid license to continue.",
                        "A ativação deste computador não é mais válida.\n\nDigite uma licença válida para continuar."),
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return MostrarVentanaActivacion();
            }

            if (respuesta.Codigo == "SIN_CONEXION")
            {
                // No se elimina la licencia local si el problema es únicamente de conectividad.
                MessageBox.Show(
                    ObtenerTexto(
                        "No fue posible conectar con el servidor de licencias.\n\nComprueba tu conexión a Internet e intenta nuevamente.",
                        "Could not connect to the license server.\n\nCheck your Internet connection and try again.",
                        "Não foi possível conectar ao servidor de licenças.\n\nVerifique sua conexão com a Internet e tente novamente."),
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return false;
            }

            // Any other code shows the server's message after a translated prefix and stops
            // startup without touching the stored license.
            MessageBox.Show(
                ObtenerTexto(
                    "No fue posible validar la licencia.\n\n" + respuesta.Mensaje,
                    "The license could not be validated.\n\n" + respuesta.Mensaje,
                    "Não foi possível validar a licença.\n\n" + respuesta.Mensaje),
                "CALBEVIO",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            return false;
        }

        /// <summary>
        /// Opens the activation window modally and counts only an explicit true DialogResult as
        /// success; closing it any other way returns false.
        /// </summary>
        private static bool MostrarVentanaActivacion()
        {
            var ventana = new ActivacionWindow();

            return ventana.ShowDialog() == true;
        }

        /// <summary>
        /// Reads the language from configuration on each call with the same prefix rule as the
        /// activation window, so "pt-BR" selects Portuguese; a null language makes Trim throw,
        /// which is caught and yields Spanish.
        /// </summary>
        private static string ObtenerTexto(
            string espanol,
            string ingles,
            string portugues)
        {
            try
            {
                var idioma = ConfiguracionService.ObtenerIdioma()
                    .Trim()
                    .ToLowerInvariant();

                if (idioma.StartsWith("en"))
                    return ingles;

                if (idioma.StartsWith("pt"))
                    return portugues;
            }
            catch
            {
                // Si no puede leerse el idioma, se utiliza español.
            }

            return espanol;
        }
    }
}
