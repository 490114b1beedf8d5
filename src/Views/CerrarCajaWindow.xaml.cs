/*
 * Provides the dialog that closes the open cash session. When the window loads, it reads the one
 * open session from DatabaseService and goes on only if its id matches the id it was given. It
 * then shows the session totals and pre-fills the counted cash with the expected amount. Each edit
 * to the counted cash recomputes and colours the difference. Closing parses the amount again, asks
 * for confirmation, passes the logged-in user to DatabaseService.CerrarCaja, and reports success
 * through DialogResult. The sesion field is shared state: while it is null, the difference update
 * and the close action both stop early.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.RegularExpressions;
using CalbeVio.Services;

namespace CalbeVio.Views
{
    public partial class CerrarCajaWindow : Window
    {
        /// <summary>
        /// The session id requested by the caller, checked against the currently open session when
        /// the window loads.
        /// </summary>
        private readonly long sesionCajaId;
        /// <summary>
        /// Set only when the open session matches sesionCajaId, and null otherwise.
        /// </summary>
        private SesionCajaRegistro? sesion;

        public CerrarCajaWindow(long sesionCajaId)
        {
            InitializeComponent();

            this.sesionCajaId = sesionCajaId;

            Loaded += CerrarCajaWindow_Loaded;
        }

        private void CerrarCajaWindow_Loaded(object sender, RoutedEventArgs e)
        {
            CargarSesion();
        }

        private void CargarSesion()
        {
            try
            {
                sesion = DatabaseService.ObtenerSesionCajaAbierta();

                // If no session is open or a different one is open, the window clears sesion and
                // disables closing, so neither ActualizarDiferencia nor CerrarCaja can act on the
                // wrong session.
                if (sesion == null || sesion.Id != sesionCajaId)
                {
                    sesion = null;
                    MostrarError("La sesión de caja ya no se encuentra abierta.");
                    BtnCerrarCaja.IsEnabled = false;
                    return;
                }

                LblFondoInicial.Text = FormatearMoneda(sesion.FondoInicial);
                LblVentasEfectivo.Text = FormatearMoneda(sesion.VentasEfectivo);
                LblEntradas.Text = FormatearMoneda(sesion.Entradas);
                LblSalidas.Text = FormatearMoneda(sesion.Salidas);
                LblEfectivoEsperado.Text = FormatearMoneda(sesion.EfectivoEsperado);

                var moneda = ConfiguracionService.ObtenerMoneda();

                if (string.IsNullOrWhiteSpace(moneda))
                {
                    // Uses the same MXN default as FormatearMoneda, so the currency label matches
                    // the formatted amounts.
                    moneda = "MXN";
                }

                LblMoneda.Text = moneda.Trim().ToUpperInvariant();

                // The field is pre-filled with the expected cash in the current culture, which
                // IntentarObtenerMonto tries first. The difference therefore starts at zero, for
                // example 1500 expected gives "1500.00" and a correct balance.
                TxtEfectivoContado.Text =
                    sesion.EfectivoEsperado.ToString("0.00", CultureInfo.CurrentCulture);

                ActualizarDiferencia();

                // Focusing the field and selecting its text lets the cashier type the counted
                // amount over the pre-filled value.
                TxtEfectivoContado.Focus();
                TxtEfectivoContado.SelectAll();
            }
            catch (Exception ex)
            {
                // Any failure while loading leaves the close button disabled.
                MostrarError(ex.Message);
                BtnCerrarCaja.IsEnabled = false;
            }
        }

        private void TxtEfectivoContado_TextChanged(object sender, TextChangedEventArgs e)
        {
            ActualizarDiferencia();
        }

        private void ActualizarDiferencia()
        {
            // There is no expected amount to compare against until a matching session is loaded.
            if (sesion == null)
            {
                return;
            }

            // Text that can't be parsed shows a zero difference and a "-" status instead of an
            // error, so partial input while typing stays quiet.
            if (!IntentarObtenerMonto(TxtEfectivoContado.Text, out var efectivoContado))
            {
                LblDiferencia.Text = FormatearMoneda(0m);
                LblEstadoDiferencia.Text = "-";
                return;
            }

            // For example, 1500.00 expected and 1450.50 counted gives -49.50, which takes the last
            // branch and reads as a shortage.
            var diferencia = efectivoContado - sesion.EfectivoEsperado;

            LblDiferencia.Text = FormatearDiferencia(diferencia);

            // A zero difference is shown in green, a surplus in blue and a shortage in red-pink.
            // The status text comes from resources, with a Spanish fallback.
            if (diferencia == 0m)
            {
                LblEstadoDiferencia.Text =
                    ObtenerRecursoTexto("CajaCuadreCorrecto", "Cuadre correcto");

                LblEstadoDiferencia.Foreground = CrearColor(76, 211, 154);
                LblDiferencia.Foreground = CrearColor(76, 211, 154);
                PanelDiferencia.BorderBrush = CrearColor(44, 128, 100);
            }
            else if (diferencia > 0m)
            {
                LblEstadoDiferencia.Text =
                    ObtenerRecursoTexto("CajaSobrante", "Sobrante");

                LblEstadoDiferencia.Foreground = CrearColor(66, 200, 255);
                LblDiferencia.Foreground = CrearColor(66, 200, 255);
                PanelDiferencia.BorderBrush = CrearColor(23, 105, 143);
            }
            else
            {
                LblEstadoDiferencia.Text =
                    ObtenerRecursoTexto("CajaFaltante", "Faltante");

                LblEstadoDiferencia.Foreground = CrearColor(255, 142, 158);
                LblDiferencia.Foreground = CrearColor(255, 142, 158);
                PanelDiferencia.BorderBrush = CrearColor(122, 49, 71);
            }
        }

        private void BtnCerrarCaja_Click(object sender, RoutedEventArgs e)
        {
            CerrarCaja();
        }

        private void CerrarCaja()
        {
            // Clears any earlier error so only problems from this attempt are shown.
            OcultarError();

            // A logged-in user is required because their UsuarioId is recorded with the close.
            if (!SesionUsuarioService.HaySesionActiva)
            {
                MostrarError("No existe una sesión de usuario activa.");
                return;
            }

            if (sesion == null)
            {
                MostrarError("No existe una sesión de caja abierta.");
                return;
            }

            // The amount is parsed again from the text box, not read from the labels, so the value
            // saved is exactly what was typed.
            if (!IntentarObtenerMonto(TxtEfectivoContado.Text, out var efectivoContado))
            {
                MostrarError("Escribe un efectivo contado válido.");
                TxtEfectivoContado.Focus();
                TxtEfectivoContado.SelectAll();
                return;
            }

            // NumberStyles.Number accepts a leading sign, so negative amounts are rejected here.
            if (efectivoContado < 0m)
            {
                MostrarError("El efectivo contado no puede ser negativo.");
                return;
            }

            var diferencia = efectivoContado - sesion.EfectivoEsperado;

            string mensaje;

            if (diferencia == 0m)
            {
                mensaje =
                    $"El efectivo contado coincide con el efectivo esperado.\n\n" +
                    $"Efectivo esperado: {FormatearMoneda(sesion.EfectivoEsperado)}\n" +
                    $"Efectivo contado: {FormatearMoneda(efectivoContado)}\n\n" +
                    $"¿Deseas cerrar la caja?";
            }
            else if (diferencia > 0m)
            {
                mensaje =
                    $"Se detectó un sobrante de efectivo.\n\n" +
                    $"Efectivo esperado: {FormatearMoneda(sesion.EfectivoEsperado)}\n" +
                    $"Efectivo contado: {FormatearMoneda(efectivoContado)}\n" +
                    $"Sobrante: {FormatearMoneda(diferencia)}\n\n" +
                    $"¿Deseas cerrar la caja de todas formas?";
            }
            else
            {
                mensaje =
                    $"Se detectó un faltante de efectivo.\n\n" +
                    $"Efectivo esperado: {FormatearMoneda(sesion.EfectivoEsperado)}\n" +
                    $"Efectivo contado: {FormatearMoneda(efectivoContado)}\n" +
                    $"Faltante: {FormatearMoneda(Math.Abs(diferencia))}\n\n" +
                    $"¿Deseas cerrar la caja de todas formas?";
            }

            // The Question icon is shown for an exact balance and Warning for any surplus or
            // shortage. Only Yes goes on to close.
            var respuesta = MessageBox.Show(
                mensaje,
                "Confirmar cierre de caja",
                MessageBoxButton.YesNo,
                diferencia == 0m ? MessageBoxImage.Question : MessageBoxImage.Warning);

            if (respuesta != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // The button stays disabled while the database call runs.
                BtnCerrarCaja.IsEnabled = false;

                DatabaseService.CerrarCaja(
                    sesion.Id,
                    SesionUsuarioService.UsuarioId,
                    efectivoContado,
                    TxtNotas.Text.Trim());

                // DialogResult is set to true only after CerrarCaja returns without throwing,
                // which tells the caller of ShowDialog that the session was closed.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MostrarError(ex.Message);
            }
            finally
            {
                // Re-enables the button after a failed attempt so the user can retry.
                BtnCerrarCaja.IsEnabled = true;
            }
        }

        private void TxtEfectivoContado_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter submits the same way as the close button. Marking the event handled stops the
            // key from being processed further.
            if (e.Key == Key.Enter)
            {
                CerrarCaja();
                e.Handled = true;
            }
        }

        private void TxtEfectivoContado_GotFocus(object sender, RoutedEventArgs e)
        {
            TxtEfectivoContado.SelectAll();
        }

        private void TxtEfectivoContado_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects typed input that has any character other than digits, dots or commas, so
            // letters and a minus sign can't be typed.
            e.Handled = !Regex.IsMatch(e.Text, @"^[0-9.,]+$");
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Returns false with monto = 0 for blank text or text that neither parse below accepts.
        /// </summary>
        private bool IntentarObtenerMonto(string texto, out decimal monto)
        {
            monto = 0m;

            if (string.IsNullOrWhiteSpace(texto))
            {
                return false;
            }

            var valor = texto.Trim();

            // Tries the user's culture first, so "1.234,50" reads correctly under a comma-decimal
            // culture. It is taken only when its thousands separators stand before groups of three
            // digits, so "12,5" under a dot-decimal culture reaches the fallback.
            if (decimal.TryParse(
                valor,
                NumberStyles.Number,
                CultureInfo.CurrentCulture,
                out monto) &&
                MonedaService.SeparadoresDeMilesValidos(valor, CultureInfo.CurrentCulture))
            {
                return true;
            }

            // As a fallback, commas become dots and the text is parsed invariantly. "12,5" becomes
            // "12.5" and reads as 12.5, but "1,234.50" becomes "1.234.50" and fails.
            if (decimal.TryParse(
                valor.Replace(",", "."),
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out monto))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The sign goes before the currency symbol, so -49.50 under MXN becomes "-" plus "$49.50
        /// MXN". Zero gets no sign.
        /// </summary>
        private string FormatearDiferencia(decimal diferencia)
        {
            if (diferencia > 0m)
            {
                return "+" + FormatearMoneda(diferencia);
            }

            if (diferencia < 0m)
            {
                return "-" + FormatearMoneda(Math.Abs(diferencia));
            }

            return FormatearMoneda(0m);
        }

        /// <summary>
        /// Reads the currency setting on every call. COP and CLP are shown without decimals. Any
        /// unknown code gets current-culture N2 followed by the code itself.
        /// </summary>
        private string FormatearMoneda(decimal cantidad)
        {
            var moneda = ConfiguracionService.ObtenerMoneda();

            if (string.IsNullOrWhiteSpace(moneda))
            {
                moneda = "MXN";
            }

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
                _ => cantidad.ToString("N2", CultureInfo.CurrentCulture) + " " + moneda
            };
        }

        /// <summary>
        /// TryFindResource searches the window's resource lookup. A missing key or blank value
        /// falls back to predeterminado.
        /// </summary>
        private string ObtenerRecursoTexto(string clave, string predeterminado)
        {
            var valor = TryFindResource(clave)?.ToString();

            if (!string.IsNullOrWhiteSpace(valor))
            {
                return valor;
            }

            return predeterminado;
        }

        /// <summary>
        /// Creates a new brush from the RGB components on every call.
        /// </summary>
        private SolidColorBrush CrearColor(byte r, byte g, byte b)
        {
            return new SolidColorBrush(Color.FromRgb(r, g, b));
        }

        /// <summary>
        /// Errors appear inline in PanelError rather than in a message box.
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
