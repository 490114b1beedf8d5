/*
 * Loads workshop settings from a JSON file in the user's local application data, shows them in the
 * form controls, and writes them back when the user saves. The view also creates and restores
 * backups through RespaldoService. For administrators, it lists the user accounts and opens
 * code-built dialogs to create, edit, re-password and enable or disable them. configuracionActual
 * is the one settings object that the form reads from and writes into. cargandoConfiguracion mutes
 * the language handler while controls are being filled. The constructor sets the paths before
 * loading, and finishes loading before it sets up user administration.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CalbeVio.Views
{
    public partial class ConfiguracionView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Per-user folder under LocalApplicationData that holds the settings file. It is set once
        /// in the constructor and created on the first save.
        /// </summary>
        private readonly string carpetaConfiguracion;
        /// <summary>
        /// Full path of the JSON settings file. CargarConfiguracion reads it, and each save
        /// overwrites it whole.
        /// </summary>
        private readonly string archivoConfiguracion;

        /// <summary>
        /// Starts true, so any CmbIdioma selection change raised while the controls are built or
        /// first filled is ignored. MostrarConfiguracion also raises it for the length of each
        /// refill.
        /// </summary>
        private bool cargandoConfiguracion = true;

        /// <summary>
        /// The logo buttons change RutaLogo here directly, so a chosen or removed logo reaches the
        /// file only when the user saves.
        /// </summary>
        private ConfiguracionTaller configuracionActual;

        public ConfiguracionView()
        {
            // Must run first, because the load below writes into named controls such as
            // TxtNombreTaller and CmbIdioma, which exist only after it.
            InitializeComponent();

            carpetaConfiguracion = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "CalbeVio");

            archivoConfiguracion = Path.Combine(carpetaConfiguracion, "configuracion_taller.json");

            // Keeps configuracionActual non-null. CargarConfiguracion replaces it with saved or
            // default settings, except when the file deserializes to null, in which case this
            // blank instance stays.
            configuracionActual = new ConfiguracionTaller();

            CargarConfiguracion();
            // Cleared only after loading, so the language read from the file is applied once by
            // MostrarConfiguracion and not a second time by the combo handler.
            cargandoConfiguracion = false;

            // Runs after loading, so the user-list headers and labels use the language just
            // applied.
            ConfigurarAdministracionUsuarios();
        }

        private void CmbIdioma_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skipped while controls are filled from configuracionActual. Otherwise every
            // SeleccionarPorTag on CmbIdioma would repeat the language change and the user reload.
            if (cargandoConfiguracion)
                return;

            if (CmbIdioma.SelectedItem is ComboBoxItem item)
            {
                // A missing Tag falls back to "es". The language changes at once, but it is stored
                // in the settings file only when the user saves.
                CalbeVio.Services.LanguageManager.ChangeLanguage(item.Tag?.ToString() ?? "es");
                // Headers and role or status labels are built from the current language, so they
                // are rebuilt here. Rows are reloaded only for administrators, because the panel
                // is collapsed for everyone else.
                ActualizarTextosAdministracionUsuarios();
                if (CalbeVio.Services.SesionUsuarioService.EsAdministrador())
                    CargarUsuarios();
            }
        }

        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            // The workshop name is the only required field. Whitespace-only input counts as empty,
            // and nothing is written.
            if (string.IsNullOrWhiteSpace(TxtNombreTaller.Text))
            {
                MessageBox.Show(
                    "Ingresa el nombre del taller.",
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                TxtNombreTaller.Focus();
                return;
            }

            // Every text field is trimmed before it is stored, so "  Taller Uno " is saved as
            // "Taller Uno". Empty boxes are stored as empty strings.
            configuracionActual.NombreTaller = TxtNombreTaller.Text.Trim();
            configuracionActual.Propietario = TxtPropietario.Text.Trim();
            configuracionActual.WhatsApp = TxtWhatsApp.Text.Trim();
            configuracionActual.Telefono = TxtTelefono.Text.Trim();
            configuracionActual.Correo = TxtCorreo.Text.Trim();
            configuracionActual.Direccion = TxtDireccion.Text.Trim();
            configuracionActual.Rfc = TxtRfc.Text.Trim();
            configuracionActual.Web = TxtWeb.Text.Trim();
            configuracionActual.Horario = TxtHorario.Text.Trim();

            // Combo values are stored as the Tag of the selected item, not its visible text. A
            // combo with nothing selected stores "" (see ObtenerTag).
            configuracionActual.Idioma = ObtenerTag(CmbIdioma);
            configuracionActual.Moneda = ObtenerTag(CmbMoneda);
            configuracionActual.FormatoFecha = ObtenerTag(CmbFormatoFecha);
            configuracionActual.PrefijoPais = ObtenerTag(CmbPrefijoPais);
            configuracionActual.TamanoTicket = ObtenerTag(CmbTamanoTicket);
            configuracionActual.GarantiaPredeterminada = ObtenerTag(CmbGarantia);

            // IsChecked is a nullable bool, so comparing it with true turns the indeterminate null
            // state into false.
            configuracionActual.MostrarLogoTicket = ChkMostrarLogo.IsChecked == true;

            configuracionActual.PoliticasGarantia = TxtPoliticasGarantia.Text.Trim();
            configuracionActual.CondicionesRecepcion = TxtCondicionesRecepcion.Text.Trim();
            configuracionActual.MensajeTicket = TxtMensajeTicket.Text.Trim();

            try
            {
                // Creates the per-user LocalApplicationData\CalbeVio folder on first save, so
                // WriteAllText does not fail on a missing directory. It does nothing if the folder
                // already exists.
                Directory.CreateDirectory(carpetaConfiguracion);

                // The whole object is serialized with indentation, including the RutaLogo set by
                // the logo buttons, and replaces the previous file content.
                string json = JsonSerializer.Serialize(
                    configuracionActual,
                    new JsonSerializerOptions
                    {
                        WriteIndented = true
                    });

                File.WriteAllText(archivoConfiguracion, json);

                MessageBox.Show(
                    "Configuración guardada correctamente.",
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Failures while creating the folder, serializing or writing all land here.
                // configuracionActual already holds the new values even though the file was not
                // updated.
                MessageBox.Show(
                    "No fue posible guardar la configuración.\n\n" + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void BtnCrearRespaldo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The suggested name comes from the service. With AddExtension on, a name typed
                // without an extension gets ".ourtbackup" appended.
                SaveFileDialog dialog = new SaveFileDialog
                {
                    Title = T("CreateBackupTitle", "Crear respaldo"),
                    Filter = "CALBEVIO Backup (*.ourtbackup)|*.ourtbackup",
                    DefaultExt = ".ourtbackup",
                    AddExtension = true,
                    FileName = CalbeVio.Services.RespaldoService.ObtenerNombreArchivoSugerido()
                };

                // ShowDialog returns a nullable bool. Cancel and closing the dialog both end here
                // without creating anything.
                if (dialog.ShowDialog() != true)
                    return;

                // The message shows the path returned by the service, which receives the path
                // chosen in the dialog.
                string rutaRespaldo = CalbeVio.Services.RespaldoService.CrearRespaldo(dialog.FileName);

                MessageBox.Show(
                    T("BackupCreatedSuccessfully", "Respaldo creado correctamente.") + "\n\n" + rutaRespaldo,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Exceptions from the dialog or the service are shown with their message and not
                // rethrown.
                MessageBox.Show(
                    T("BackupCreateError", "No fue posible crear el respaldo.") + "\n\n" + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Steps run in a fixed order: administrator check, file choice, validity check,
        /// confirmation, restore, then session close and shutdown. Every step before the restore
        /// can end the flow without touching data.
        /// </summary>
        private void BtnRestaurarRespaldo_Click(object sender, RoutedEventArgs e)
        {
            // Only administrators may replace the workshop data. Anyone else gets a warning, and
            // no file dialog opens.
            if (!CalbeVio.Services.SesionUsuarioService.EsAdministrador())
            {
                MessageBox.Show(
                    T("BackupRestoreAdminOnly", "Solo un administrador puede restaurar respaldos."),
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = T("RestoreBackupTitle", "Restaurar respaldo"),
                Filter = "CALBEVIO Backup (*.ourtbackup)|*.ourtbackup",
                DefaultExt = ".ourtbackup",
                CheckFileExists = true,
                Multiselect = false
            };

            if (dialog.ShowDialog() != true)
                return;

            // The file is checked before the confirmation prompt, so an unusable file is rejected
            // without asking the user anything.
            if (!CalbeVio.Services.RespaldoService.EsRespaldoValido(dialog.FileName))
            {
                MessageBox.Show(
                    T("BackupInvalid", "El archivo seleccionado no es un respaldo válido o compatible de CALBEVIO."),
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return;
            }

            MessageBoxResult confirmacion = MessageBox.Show(
                T("BackupRestoreConfirmation", "Se reemplazarán los datos actuales del taller por los contenidos en este respaldo.\n\nAntes de restaurar, CALBEVIO creará automáticamente una copia de emergencia de los datos actuales.\n\n¿Deseas continuar?"),
                "CALBEVIO",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirmacion != MessageBoxResult.Yes)
                return;

            try
            {
                // Only the restore and the steps after it are inside the try. A failure shows an
                // error and leaves the session and the application running.
                CalbeVio.Services.ResultadoRestauracion resultado = CalbeVio.Services.RespaldoService.RestaurarRespaldo(dialog.FileName);

                string mensaje =
                    T("BackupRestoredSuccessfully", "El respaldo se restauró correctamente.");

                // The emergency-copy line is added only when the result carries a non-blank path.
                if (!string.IsNullOrWhiteSpace(resultado.RutaRespaldoEmergencia))
                {
                    mensaje +=
                        "\n\n" +
                        T("BackupEmergencyCopyLocation", "Se creó una copia de emergencia de los datos anteriores en:") +
                        "\n" +
                        resultado.RutaRespaldoEmergencia;
                }

                mensaje +=
                    "\n\n" +
                    T("BackupRestartRequired", "CALBEVIO se cerrará para completar la restauración. Vuelve a abrir el programa.");

                MessageBox.Show(
                    mensaje,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // On success the session is closed and the application exits, as the message
                // announces. Restarting is left to the user.
                CalbeVio.Services.SesionUsuarioService.CerrarSesion();
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    T("BackupRestoreError", "No fue posible restaurar el respaldo.") + "\n\n" + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// An existing file is deserialized, a missing file gives the defaults, and any exception
        /// (unreadable file, invalid JSON) also gives the defaults. Every branch then pushes the
        /// result to the controls through MostrarConfiguracion.
        /// </summary>
        private void CargarConfiguracion()
        {
            try
            {
                if (File.Exists(archivoConfiguracion))
                {
                    string json = File.ReadAllText(archivoConfiguracion);

                    ConfiguracionTaller configuracionGuardada =
                        JsonSerializer.Deserialize<ConfiguracionTaller>(json);

                    // A file that deserializes to null keeps whatever configuracionActual already
                    // holds, which at construction is the blank instance.
                    if (configuracionGuardada != null)
                    {
                        configuracionActual = configuracionGuardada;
                    }
                }
                else
                {
                    configuracionActual = CrearConfiguracionPredeterminada();
                }

                MostrarConfiguracion();
            }
            catch
            {
                // Also reached when MostrarConfiguracion throws inside the try. The defaults are
                // then shown instead, and an exception in this second fill is not caught here.
                configuracionActual = CrearConfiguracionPredeterminada();
                MostrarConfiguracion();
            }
        }

        private void MostrarConfiguracion()
        {
            // Raised for the whole refill, so the CmbIdioma handler ignores the selection changes
            // made below. Called from CargarConfiguracion and BtnRestaurar_Click.
            cargandoConfiguracion = true;

            TxtNombreTaller.Text = configuracionActual.NombreTaller;
            TxtPropietario.Text = configuracionActual.Propietario;
            TxtWhatsApp.Text = configuracionActual.WhatsApp;
            TxtTelefono.Text = configuracionActual.Telefono;
            TxtCorreo.Text = configuracionActual.Correo;
            TxtDireccion.Text = configuracionActual.Direccion;
            TxtRfc.Text = configuracionActual.Rfc;
            TxtWeb.Text = configuracionActual.Web;
            TxtHorario.Text = configuracionActual.Horario;

            SeleccionarPorTag(
                CmbIdioma,
                configuracionActual.Idioma);

            // Applied directly, because the combo handler is muted during the refill. It passes
            // the stored code, not the combo's selection, so a code with no matching item still
            // reaches LanguageManager while the combo falls back to its first item.
            CalbeVio.Services.LanguageManager.ChangeLanguage(
                configuracionActual.Idioma);

            SeleccionarPorTag(
                CmbMoneda,
                configuracionActual.Moneda);

            SeleccionarPorTag(
                CmbFormatoFecha,
                configuracionActual.FormatoFecha);

            // A null, empty or whitespace stored prefix selects the item tagged "52" instead.
            SeleccionarPorTag(
                CmbPrefijoPais,
                string.IsNullOrWhiteSpace(configuracionActual.PrefijoPais)
                    ? "52"
                    : configuracionActual.PrefijoPais);

            SeleccionarPorTag(
                CmbTamanoTicket,
                configuracionActual.TamanoTicket);

            SeleccionarPorTag(
                CmbGarantia,
                configuracionActual.GarantiaPredeterminada);

            ChkMostrarLogo.IsChecked = configuracionActual.MostrarLogoTicket;

            TxtPoliticasGarantia.Text = configuracionActual.PoliticasGarantia;
            TxtCondicionesRecepcion.Text = configuracionActual.CondicionesRecepcion;
            TxtMensajeTicket.Text = configuracionActual.MensajeTicket;

            // Runs last, so the preview and its label match RutaLogo after every refill, including
            // a reset to defaults where RutaLogo is "".
            MostrarLogo();

            cargandoConfiguracion = false;
        }

        private void BtnSeleccionarLogo_Click(object sender, RoutedEventArgs e)
        {
            // The filter limits the choice to png, jpg, jpeg and bmp files.
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Seleccionar logo del taller",
                Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp"
            };

            if (dialog.ShowDialog() != true)
                return;

            // Only the absolute path is kept; the image is not copied. If the file is later moved
            // or deleted, MostrarLogo shows the not-found text.
            configuracionActual.RutaLogo = dialog.FileName;

            MostrarLogo();
        }

        private void BtnQuitarLogo_Click(object sender, RoutedEventArgs e)
        {
            // Clears the path and the preview at once, leaving the label empty rather than showing
            // the "Sin logo seleccionado" text that MostrarLogo uses.
            configuracionActual.RutaLogo = "";
            ImgLogo.Source = null;
            LblRutaLogo.Text = "";
        }

        private void MostrarLogo()
        {
            // Cleared first, so each early return below leaves no earlier image on screen.
            ImgLogo.Source = null;

            // Null, empty or whitespace paths mean no logo at all, which is different from a path
            // whose file is missing.
            if (string.IsNullOrWhiteSpace(configuracionActual.RutaLogo))
            {
                LblRutaLogo.Text = "Sin logo seleccionado";
                return;
            }

            if (!File.Exists(configuracionActual.RutaLogo))
            {
                LblRutaLogo.Text = "No se encontró el archivo del logo.";
                return;
            }

            try
            {
                BitmapImage imagen = new BitmapImage();

                imagen.BeginInit();
                // OnLoad reads the whole image during EndInit and releases the file afterwards, so
                // the logo file is not held open. Decoding errors surface at EndInit and land in
                // the catch.
                imagen.CacheOption = BitmapCacheOption.OnLoad;
                // UriKind.Absolute needs an absolute path. A relative path makes the Uri
                // constructor throw, and the catch below handles it.
                imagen.UriSource = new Uri(
                    configuracionActual.RutaLogo,
                    UriKind.Absolute);
                imagen.EndInit();

                ImgLogo.Source = imagen;
                LblRutaLogo.Text = configuracionActual.RutaLogo;
            }
            catch
            {
                ImgLogo.Source = null;
                LblRutaLogo.Text = "No fue posible cargar el logo.";
            }
        }

        /// <summary>
        /// Resets only the in-memory object and the form, and the file keeps the old values until
        /// the user saves. MostrarConfiguracion switches the language back to "es" at once.
        /// </summary>
        private void BtnRestaurar_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult resultado = MessageBox.Show(
                "¿Quieres restaurar la configuración predeterminada?",
                "CALBEVIO",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (resultado != MessageBoxResult.Yes)
                return;

            configuracionActual = CrearConfiguracionPredeterminada();
            MostrarConfiguracion();
        }

        /// <summary>
        /// Used when no file exists, when loading fails, and on reset. Each combo value here must
        /// equal the Tag of an item in its combo, or SeleccionarPorTag selects the first item
        /// instead.
        /// </summary>
        private ConfiguracionTaller CrearConfiguracionPredeterminada()
        {
            return new ConfiguracionTaller
            {
                NombreTaller = "Mi Taller",
                Propietario = "",
                WhatsApp = "",
                Telefono = "",
                Correo = "",
                Direccion = "",
                Rfc = "",
                Web = "",
                Horario = "",

                Idioma = "es",
                Moneda = "MXN",
                FormatoFecha = "dd/MM/yyyy",
                PrefijoPais = "52",
                TamanoTicket = "80",
                GarantiaPredeterminada = "30",

                MostrarLogoTicket = true,
                PoliticasGarantia =
                    "La garantía aplica únicamente sobre la reparación " +
                    "realizada y las piezas instaladas por el taller.",

                CondicionesRecepcion =
                    "El cliente declara haber entregado el equipo en las " +
                    "condiciones descritas en la orden de servicio.",

                MensajeTicket =
                    "Gracias por confiar en nuestro taller. Conserve este " +
                    "ticket para recoger su equipo.",

                RutaLogo = ""
            };
        }

        /// <summary>
        /// Returns the selected item's Tag as text. It gives "" when nothing is selected, when the
        /// selection is not a ComboBoxItem, or when its Tag is null.
        /// </summary>
        private string ObtenerTag(ComboBox combo)
        {
            if (combo.SelectedItem is ComboBoxItem item)
                return item.Tag?.ToString() ?? "";

            return "";
        }

        /// <summary>
        /// Selects the first ComboBoxItem whose Tag text equals tag by ordinal, case-sensitive
        /// comparison, so "en" matches a Tag of "en" but not "EN". A null tag matches the first
        /// item whose Tag is null. With no match the first item is selected, and an empty combo is
        /// left as it is.
        /// </summary>
        private void SeleccionarPorTag(ComboBox combo, string tag)
        {
            foreach (object item in combo.Items)
            {
                if (item is ComboBoxItem comboItem &&
                    comboItem.Tag?.ToString() == tag)
                {
                    combo.SelectedItem = comboItem;
                    return;
                }
            }

            if (combo.Items.Count > 0)
                combo.SelectedIndex = 0;
        }
        /// <summary>
        /// For non-administrators the panel is collapsed and no users are loaded, so DgUsuarios
        /// stays empty.
        /// </summary>
        private void ConfigurarAdministracionUsuarios()
        {
            bool esAdministrador = CalbeVio.Services.SesionUsuarioService.EsAdministrador();

            PanelAdministracionUsuarios.Visibility = esAdministrador
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;

            if (esAdministrador)
            {
                ActualizarTextosAdministracionUsuarios();
                CargarUsuarios();
            }
        }

        /// <summary>
        /// Looks up a translation by key. A blank result, or any exception from LanguageManager,
        /// returns the Spanish fallback, so callers always get text. For example, T("Active",
        /// "Activo") returns "Activo" when Get gives an empty string.
        /// </summary>
        private string T(string clave, string respaldo)
        {
            try
            {
                string valor = CalbeVio.Services.LanguageManager.Get(clave);
                return string.IsNullOrWhiteSpace(valor) ? respaldo : valor;
            }
            catch
            {
                return respaldo;
            }
        }

        /// <summary>
        /// Compares without regard to case, so "ENCARGADO" gives the RoleManager text. Any other
        /// value, null included, shows the employee label.
        /// </summary>
        private string TraducirRol(string rol)
        {
            if (string.Equals(rol, "Administrador", StringComparison.OrdinalIgnoreCase))
                return T("RoleAdministrator", "Administrador");

            if (string.Equals(rol, "Encargado", StringComparison.OrdinalIgnoreCase))
                return T("RoleManager", "Encargado");

            return T("RoleEmployee", "Empleado");
        }

        /// <summary>
        /// Headers are set in code so they follow the current language. This runs at setup and
        /// after each language change.
        /// </summary>
        private void ActualizarTextosAdministracionUsuarios()
        {
            ColUsuarioNombre.Header = T("UserNameColumn", "Nombre");
            ColUsuarioUsuario.Header = T("UsernameColumn", "Usuario");
            ColUsuarioRol.Header = T("RoleColumn", "Rol");
            ColUsuarioEstado.Header = T("UserStatusColumn", "Estado");
            ColUsuarioUltimoAcceso.Header = T("LastAccessColumn", "Último acceso");
        }

        /// <summary>
        /// Rebuilds the grid from the database on each call. Display strings are worked out here in
        /// the current language, so changing the language requires another call to update them.
        /// </summary>
        private void CargarUsuarios()
        {
            try
            {
                // Each row keeps the original record in Registro, which ObtenerUsuarioSeleccionado
                // hands back to the edit, password and status handlers. A blank UltimoAcceso is
                // shown as "-".
                DgUsuarios.ItemsSource = CalbeVio.Services.DatabaseService.ObtenerUsuarios()
                    .ConvertAll(usuario => new UsuarioConfiguracionItem
                    {
                        Registro = usuario,
                        Id = usuario.Id,
                        Nombre = usuario.Nombre,
                        Usuario = usuario.Usuario,
                        Rol = usuario.Rol,
                        RolMostrar = TraducirRol(usuario.Rol),
                        EstadoMostrar = usuario.Activo
                            ? T("Active", "Activo")
                            : T("Inactive", "Inactivo"),
                        UltimoAccesoMostrar = string.IsNullOrWhiteSpace(usuario.UltimoAcceso)
                            ? "-"
                            : usuario.UltimoAcceso
                    });
            }
            catch (Exception ex)
            {
                // On failure the grid keeps the rows it had before.
                MessageBox.Show(
                    "No fue posible cargar los usuarios.\n\n" + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns the database record behind the selected row, or shows a prompt and returns null.
        /// Callers must stop on null.
        /// </summary>
        private CalbeVio.Services.UsuarioRegistro ObtenerUsuarioSeleccionado()
        {
            if (DgUsuarios.SelectedItem is UsuarioConfiguracionItem item)
                return item.Registro;

            MessageBox.Show(
                T("SelectUser", "Selecciona un usuario de la lista."),
                "CALBEVIO",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return null;
        }

        private void BtnNuevoUsuario_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Each user action repeats the administrator check, so it does nothing for a
            // non-administrator even if the button is reached.
            if (!CalbeVio.Services.SesionUsuarioService.EsAdministrador())
                return;

            // null puts the shared editor into create mode.
            MostrarEditorUsuario(null);
        }

        private void BtnEditarUsuario_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!CalbeVio.Services.SesionUsuarioService.EsAdministrador())
                return;

            CalbeVio.Services.UsuarioRegistro usuario = ObtenerUsuarioSeleccionado();
            if (usuario == null)
                return;

            MostrarEditorUsuario(usuario);
        }

        private void BtnPasswordUsuario_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!CalbeVio.Services.SesionUsuarioService.EsAdministrador())
                return;

            CalbeVio.Services.UsuarioRegistro usuario = ObtenerUsuarioSeleccionado();
            if (usuario == null)
                return;

            System.Windows.Window ventana = CrearVentanaBase(
                T("ChangePassword", "Cambiar contraseña"),
                470,
                360);

            System.Windows.Controls.StackPanel panel = new System.Windows.Controls.StackPanel
            {
                Margin = new System.Windows.Thickness(26)
            };

            panel.Children.Add(CrearTituloVentana(T("ChangePassword", "Cambiar contraseña")));
            panel.Children.Add(CrearTextoAyuda(T("UserLabel", "Usuario") + ": " + usuario.Nombre + " (" + usuario.Usuario + ")"));

            // Two boxes are used, and the new password is sent only when both hold exactly the
            // same text.
            System.Windows.Controls.PasswordBox txtPassword = CrearPasswordBox();
            System.Windows.Controls.PasswordBox txtConfirmar = CrearPasswordBox();

            panel.Children.Add(CrearEtiqueta(T("NewPassword", "Nueva contraseña")));
            panel.Children.Add(txtPassword);
            panel.Children.Add(CrearEtiqueta(T("ConfirmPassword", "Confirmar contraseña"), 14));
            panel.Children.Add(txtConfirmar);

            System.Windows.Controls.Button btnGuardar = CrearBotonPrincipal(T("SavePassword", "Guardar contraseña"));
            btnGuardar.Margin = new System.Windows.Thickness(0, 24, 0, 0);

            // The handler captures usuario, both boxes and ventana, and it runs while the
            // ShowDialog call below is still waiting.
            btnGuardar.Click += (_, __) =>
            {
                try
                {
                    // Only equality is checked here. Any exception from CambiarPasswordUsuario is
                    // shown as a warning, and the window stays open for another try.
                    if (txtPassword.Password != txtConfirmar.Password)
                    {
                        MessageBox.Show(
                            T("PasswordsMismatch", "Las contraseñas no coinciden."),
                            "CALBEVIO",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);

                        return;
                    }

                    CalbeVio.Services.DatabaseService.CambiarPasswordUsuario(usuario.Id, txtPassword.Password);

                    MessageBox.Show(
                        T("PasswordUpdated", "Contraseña actualizada correctamente."),
                        "CALBEVIO",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    // Setting DialogResult on a window opened with ShowDialog closes it and makes
                    // ShowDialog return true.
                    ventana.DialogResult = true;
                    ventana.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        ex.Message,
                        "CALBEVIO",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            };

            panel.Children.Add(btnGuardar);
            ventana.Content = panel;

            // Blocks until the window closes. Its result is not read, and the user list is not
            // reloaded after a password change.
            ventana.ShowDialog();
        }

        private void BtnEstadoUsuario_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!CalbeVio.Services.SesionUsuarioService.EsAdministrador())
                return;

            CalbeVio.Services.UsuarioRegistro usuario = ObtenerUsuarioSeleccionado();
            if (usuario == null)
                return;

            // Stops the current session's own active account from being disabled. This check does
            // not stop reactivating an inactive one.
            if (usuario.Id == CalbeVio.Services.SesionUsuarioService.UsuarioId && usuario.Activo)
            {
                MessageBox.Show(
                    T("CannotDisableSelf", "No puedes desactivar tu propio usuario mientras tienes la sesión iniciada."),
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // The question depends on the current state, and the translated template receives the
            // login name as {0}. For example, an active "caja1" gets the disable question naming
            // "caja1".
            string mensaje = usuario.Activo
                ? string.Format(T("ConfirmDisableUser", "¿Deseas desactivar al usuario \"{0}\"?"), usuario.Usuario)
                : string.Format(T("ConfirmEnableUser", "¿Deseas activar al usuario \"{0}\"?"), usuario.Usuario);

            MessageBoxResult resultado = MessageBox.Show(
                mensaje,
                "CALBEVIO",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (resultado != MessageBoxResult.Yes)
                return;

            try
            {
                // Sends the opposite of the displayed state, then reloads the grid so the status
                // column shows what the database now holds.
                CalbeVio.Services.DatabaseService.CambiarEstadoUsuario(usuario.Id, !usuario.Activo);
                CargarUsuarios();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// One dialog serves both modes. A null record means create, which adds the two password
        /// fields and makes the window 720 tall instead of 560. Edit mode never touches the
        /// password, which BtnPasswordUsuario handles.
        /// </summary>
        private void MostrarEditorUsuario(CalbeVio.Services.UsuarioRegistro usuarioEditar)
        {
            bool esNuevo = usuarioEditar == null;

            System.Windows.Window ventana = CrearVentanaBase(
                esNuevo ? T("NewUser", "Nuevo usuario") : T("EditUser", "Editar usuario"),
                560,
                esNuevo ? 720 : 560);

            System.Windows.Controls.ScrollViewer scrollViewer = new System.Windows.Controls.ScrollViewer
            {
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto
            };

            System.Windows.Controls.StackPanel panel = new System.Windows.Controls.StackPanel
            {
                Margin = new System.Windows.Thickness(28)
            };

            panel.Children.Add(CrearTituloVentana(esNuevo ? T("NewUser", "Nuevo usuario") : T("EditUser", "Editar usuario")));
            panel.Children.Add(CrearTextoAyuda(
                esNuevo
                    ? T("CreateUserHelp", "Crea una cuenta para el personal del taller.")
                    : T("EditUserHelp", "Modifica el nombre, usuario o rol de la cuenta.")));

            // In edit mode the fields start from the record, and in create mode they start empty.
            // The role defaults to "Empleado".
            System.Windows.Controls.TextBox txtNombre = CrearTextBox(usuarioEditar?.Nombre ?? "");
            System.Windows.Controls.TextBox txtUsuario = CrearTextBox(usuarioEditar?.Usuario ?? "");
            System.Windows.Controls.ComboBox cmbRol = CrearComboBoxRol(usuarioEditar?.Rol ?? "Empleado");

            panel.Children.Add(CrearEtiqueta(T("FullName", "Nombre completo")));
            panel.Children.Add(txtNombre);
            panel.Children.Add(CrearEtiqueta(T("Username", "Nombre de usuario"), 14));
            panel.Children.Add(txtUsuario);
            panel.Children.Add(CrearEtiqueta(T("Role", "Rol"), 14));
            panel.Children.Add(cmbRol);

            // The description starts from the initially selected role, and the handler below keeps
            // it in step with later choices.
            System.Windows.Controls.TextBlock txtDescripcionRol = CrearTextoAyuda(ObtenerDescripcionRol((
                cmbRol.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "Empleado"));

            txtDescripcionRol.Margin = new System.Windows.Thickness(0, 8, 0, 2);
            panel.Children.Add(txtDescripcionRol);

            cmbRol.SelectionChanged += (_, __) =>
            {
                string rol = (cmbRol.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "Empleado";
                txtDescripcionRol.Text = ObtenerDescripcionRol(rol);
            };

            // Declared outside the if so the save handler can capture them. They stay null in edit
            // mode.
            System.Windows.Controls.PasswordBox txtPassword = null;
            System.Windows.Controls.PasswordBox txtConfirmar = null;

            if (esNuevo)
            {
                txtPassword = CrearPasswordBox();
                txtConfirmar = CrearPasswordBox();

                panel.Children.Add(CrearEtiqueta(T("Password", "Contraseña"), 14));
                panel.Children.Add(txtPassword);
                panel.Children.Add(CrearEtiqueta(T("ConfirmPassword", "Confirmar contraseña"), 14));
                panel.Children.Add(txtConfirmar);
            }

            System.Windows.Controls.Button btnGuardar = CrearBotonPrincipal(esNuevo ? T("CreateUser", "Crear usuario") : T("SaveChangesUser", "Guardar cambios"));
            btnGuardar.Margin = new System.Windows.Thickness(0, 26, 0, 0);

            btnGuardar.Click += (_, __) =>
            {
                try
                {
                    // Name and login are trimmed but not checked for emptiness here. Errors raised
                    // by DatabaseService reach the user through the catch below.
                    string nombre = txtNombre.Text.Trim();
                    string usuario = txtUsuario.Text.Trim();
                    // The stored role is the item's Tag, a fixed Spanish role name, never the
                    // translated label. If nothing is selected, "Empleado" is used.
                    string rol = (cmbRol.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "Empleado";

                    if (esNuevo)
                    {
                        // Guard only: in create mode both boxes always exist.
                        if (txtPassword == null || txtConfirmar == null)
                            return;

                        if (txtPassword.Password != txtConfirmar.Password)
                        {
                            MessageBox.Show(
                                T("PasswordsMismatch", "Las contraseñas no coinciden."),
                                "CALBEVIO",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);

                            return;
                        }

                        // New accounts always start active, and Id is not set here.
                        CalbeVio.Services.UsuarioRegistro nuevo = new CalbeVio.Services.UsuarioRegistro
                        {
                            Nombre = nombre,
                            Usuario = usuario,
                            Rol = rol,
                            Activo = true
                        };

                        CalbeVio.Services.DatabaseService.GuardarUsuario(nuevo, txtPassword.Password);

                        MessageBox.Show(
                            T("UserCreated", "Usuario creado correctamente."),
                            "CALBEVIO",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                    else
                    {
                        if (usuarioEditar == null)
                            return;

                        // Values are written into the existing record before the update call, and
                        // that same object is the grid row's Registro. If ActualizarUsuario
                        // throws, the object keeps the new values until the list is reloaded.
                        usuarioEditar.Nombre = nombre;
                        usuarioEditar.Usuario = usuario;
                        usuarioEditar.Rol = rol;

                        CalbeVio.Services.DatabaseService.ActualizarUsuario(usuarioEditar);

                        MessageBox.Show(
                            T("UserUpdated", "Usuario actualizado correctamente."),
                            "CALBEVIO",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }

                    // Closes the dialog first, then reloads the grid so the new or changed account
                    // appears.
                    ventana.DialogResult = true;
                    ventana.Close();
                    CargarUsuarios();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        ex.Message,
                        "CALBEVIO",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            };

            panel.Children.Add(btnGuardar);
            scrollViewer.Content = panel;
            // The scroll viewer keeps the whole create form reachable, since the window cannot be
            // resized.
            ventana.Content = scrollViewer;

            ventana.ShowDialog();
        }

        /// <summary>
        /// Builds the shared dialog shell: fixed size set by the caller, no resizing, dark
        /// background, and white text.
        /// </summary>
        private System.Windows.Window CrearVentanaBase(string titulo, double ancho, double alto)
        {
            System.Windows.Window ventana = new System.Windows.Window
            {
                Title = "CALBEVIO - " + titulo,
                Width = ancho,
                Height = alto,
                MinWidth = 420,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                ResizeMode = System.Windows.ResizeMode.NoResize,
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(7, 24, 38)),
                Foreground = System.Windows.Media.Brushes.White
            };

            // GetWindow returns null when the view is not hosted in a window. No owner is set
            // then, and CenterOwner has no owner to centre on.
            System.Windows.Window owner = System.Windows.Window.GetWindow(this);
            if (owner != null)
                ventana.Owner = owner;

            return ventana;
        }

        /// <summary>
        /// Large bold heading placed at the top of each code-built dialog.
        /// </summary>
        private System.Windows.Controls.TextBlock CrearTituloVentana(string texto)
        {
            return new System.Windows.Controls.TextBlock
            {
                Text = texto,
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 25,
                FontWeight = System.Windows.FontWeights.Bold,
                Margin = new System.Windows.Thickness(0, 0, 0, 8)
            };
        }

        /// <summary>
        /// Smaller wrapped help text. Its 20-unit bottom margin separates it from the first field.
        /// </summary>
        private System.Windows.Controls.TextBlock CrearTextoAyuda(string texto)
        {
            return new System.Windows.Controls.TextBlock
            {
                Text = texto,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(113, 134, 154)),
                FontSize = 12,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 0, 0, 20)
            };
        }

        /// <summary>
        /// margenSuperior adds space above every label after the first; callers pass 14, and the
        /// first label keeps 0.
        /// </summary>
        private System.Windows.Controls.TextBlock CrearEtiqueta(string texto, double margenSuperior = 0)
        {
            return new System.Windows.Controls.TextBlock
            {
                Text = texto,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(154, 190, 218)),
                FontSize = 12,
                Margin = new System.Windows.Thickness(0, margenSuperior, 0, 6)
            };
        }

        /// <summary>
        /// Shares its height, padding and colours with CrearPasswordBox, so text and password
        /// fields line up.
        /// </summary>
        private System.Windows.Controls.TextBox CrearTextBox(string texto = "")
        {
            return new System.Windows.Controls.TextBox
            {
                Text = texto,
                Height = 42,
                Padding = new System.Windows.Thickness(11, 8, 11, 8),
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(16, 38, 58)),
                Foreground = System.Windows.Media.Brushes.White,
                BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(27, 61, 89)),
                BorderThickness = new System.Windows.Thickness(1)
            };
        }

        private System.Windows.Controls.PasswordBox CrearPasswordBox()
        {
            return new System.Windows.Controls.PasswordBox
            {
                Height = 42,
                Padding = new System.Windows.Thickness(11, 8, 11, 8),
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(16, 38, 58)),
                Foreground = System.Windows.Media.Brushes.White,
                BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(27, 61, 89)),
                BorderThickness = new System.Windows.Thickness(1)
            };
        }

        /// <summary>
        /// Builds the role combo in code with three fixed roles. Tag holds the role name stored in
        /// the database, and Content holds the translated label.
        /// </summary>
        private System.Windows.Controls.ComboBox CrearComboBoxRol(string rolActual)
        {
            var fondoClaro = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(16, 38, 58));

            var fondoListaOscuro = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(11, 30, 45));

            var fondoSeleccionado = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(22, 75, 112));

            var colorHover = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(7, 136, 230));

            var borde = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(27, 61, 89));

            System.Windows.Controls.ComboBox combo = new System.Windows.Controls.ComboBox
            {
                Height = 44,
                Background = fondoClaro,
                Foreground = System.Windows.Media.Brushes.White,
                BorderBrush = borde,
                BorderThickness = new System.Windows.Thickness(1),
                Padding = new System.Windows.Thickness(10, 6, 10, 6),
                MaxDropDownHeight = 220
            };

            // Item style with triggers for the selected and mouse-over states, applied to every
            // item through ItemContainerStyle.
            var itemStyle = new System.Windows.Style(typeof(System.Windows.Controls.ComboBoxItem));

            itemStyle.Setters.Add(new System.Windows.Setter(
                System.Windows.Controls.Control.BackgroundProperty,
                fondoListaOscuro));

            itemStyle.Setters.Add(new System.Windows.Setter(
                System.Windows.Controls.Control.ForegroundProperty,
                System.Windows.Media.Brushes.White));

            itemStyle.Setters.Add(new System.Windows.Setter(
                System.Windows.Controls.Control.PaddingProperty,
                new System.Windows.Thickness(12, 9, 12, 9)));

            itemStyle.Setters.Add(new System.Windows.Setter(
                System.Windows.Controls.Control.HorizontalContentAlignmentProperty,
                System.Windows.HorizontalAlignment.Stretch));

            var seleccionado = new System.Windows.Trigger
            {
                Property = System.Windows.Controls.ListBoxItem.IsSelectedProperty,
                Value = true
            };

            seleccionado.Setters.Add(new System.Windows.Setter(
                System.Windows.Controls.Control.BackgroundProperty,
                fondoSeleccionado));

            seleccionado.Setters.Add(new System.Windows.Setter(
                System.Windows.Controls.Control.ForegroundProperty,
                System.Windows.Media.Brushes.White));

            itemStyle.Triggers.Add(seleccionado);

            var hover = new System.Windows.Trigger
            {
                Property = System.Windows.UIElement.IsMouseOverProperty,
                Value = true
            };

            hover.Setters.Add(new System.Windows.Setter(
                System.Windows.Controls.Control.BackgroundProperty,
                colorHover));

            hover.Setters.Add(new System.Windows.Setter(
                System.Windows.Controls.Control.ForegroundProperty,
                System.Windows.Media.Brushes.White));

            itemStyle.Triggers.Add(hover);

            combo.ItemContainerStyle = itemStyle;

            var administrador = new System.Windows.Controls.ComboBoxItem
            {
                Content = T("RoleAdministrator", "Administrador"),
                Tag = "Administrador",
                Background = fondoListaOscuro,
                Foreground = System.Windows.Media.Brushes.White
            };

            var encargado = new System.Windows.Controls.ComboBoxItem
            {
                Content = T("RoleManager", "Encargado"),
                Tag = "Encargado",
                Background = fondoListaOscuro,
                Foreground = System.Windows.Media.Brushes.White
            };

            var empleado = new System.Windows.Controls.ComboBoxItem
            {
                Content = T("RoleEmployee", "Empleado"),
                Tag = "Empleado",
                Background = fondoListaOscuro,
                Foreground = System.Windows.Media.Brushes.White
            };

            combo.Items.Add(administrador);
            combo.Items.Add(encargado);
            combo.Items.Add(empleado);

            // Matches rolActual against the tags without regard to case, so "administrador"
            // selects the Administrador item.
            foreach (object item in combo.Items)
            {
                if (item is System.Windows.Controls.ComboBoxItem comboItem &&
                    string.Equals(comboItem.Tag?.ToString(), rolActual, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = comboItem;
                    break;
                }
            }

            // An unknown or null role leaves nothing selected by the loop, so Empleado is chosen.
            if (combo.SelectedItem == null)
                combo.SelectedItem = empleado;

            return combo;
        }

        /// <summary>
        /// Uses the same case-insensitive mapping as TraducirRol, so an unknown role gets the
        /// employee description.
        /// </summary>
        private string ObtenerDescripcionRol(string rol)
        {
            if (string.Equals(rol, "Administrador", StringComparison.OrdinalIgnoreCase))
                return T("RoleAdministratorDescription", "Acceso administrativo completo, incluida la administración de usuarios.");

            if (string.Equals(rol, "Encargado", StringComparison.OrdinalIgnoreCase))
                return T("RoleManagerDescription", "Puede trabajar con ventas y administrar las operaciones de caja.");

            return T("RoleEmployeeDescription", "Cuenta para operaciones habituales del taller y ventas, sin administración de usuarios.");
        }

        /// <summary>
        /// Main action button shared by the password and user dialogs; callers set its top margin.
        /// </summary>
        private System.Windows.Controls.Button CrearBotonPrincipal(string texto)
        {
            return new System.Windows.Controls.Button
            {
                Content = texto,
                Height = 44,
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0, 168, 255)),
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new System.Windows.Thickness(0),
                FontWeight = System.Windows.FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand
            };
        }
    }
}
