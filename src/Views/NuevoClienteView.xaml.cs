/*
 * Collects a new client's details, validates them, warns when the cleaned phone number is already
 * stored, and saves a ClienteRegistro through DatabaseService. The save click runs
 * ValidarFormulario first and then reads and cleans the fields again. Both paths clean phone
 * numbers with LimpiarTelefono, so validation and storage see the same digits. After a successful
 * save it raises ClienteGuardado and then VolverSolicitado, so a host can refresh its data before
 * navigating away. The back button raises only VolverSolicitado.
 */
using CalbeVio.Services;
using System;
using System.Windows;
using System.Windows.Controls;

namespace CalbeVio.Views
{
    public partial class NuevoClienteView : UserControl
    {
        /// <summary>
        /// Raised by the back button and after a successful save; the view itself never navigates,
        /// so a host has to subscribe for either button to lead anywhere.
        /// </summary>
        public event EventHandler? VolverSolicitado;
        public event EventHandler? ClienteGuardado;

        public NuevoClienteView()
        {
            InitializeComponent();
        }

        private void BtnGuardarCliente_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarFormulario())
                return;

            try
            {
                var nombre = TxtNombre.Text.Trim();
                var telefono = LimpiarTelefono(TxtTelefono.Text);
                var whatsApp = LimpiarTelefono(TxtWhatsApp.Text);
                var correo = TxtCorreo.Text.Trim();
                var direccion = TxtDireccion.Text.Trim();
                var rfc = TxtRfcIdentificacion.Text.Trim();
                var notas = TxtNotas.Text.Trim();

                // A blank WhatsApp number takes the phone number, so a client entered with only a
                // phone still gets a WhatsApp value; there is no reverse copy, so telefono can
                // stay empty when only WhatsApp was given.
                if (string.IsNullOrWhiteSpace(whatsApp))
                    whatsApp = telefono;

                // The lookup uses the digits-only form that this view also stores, so "55-1234"
                // and "551234" match; with no phone number no lookup happens, even if a WhatsApp
                // number is present.
                if (!string.IsNullOrWhiteSpace(telefono))
                {
                    var clienteExistente = DatabaseService.ObtenerClientePorTelefono(telefono);

                    if (clienteExistente != null)
                    {
                        var respuesta = MessageBox.Show(
                            "Ya existe un cliente registrado con este teléfono:\n\n" +
                            clienteExistente.Nombre + "\n" +
                            clienteExistente.Telefono + "\n\n" +
                            "¿Deseas registrar otro cliente de todas formas?",
                            "CALBEVIO",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question);

                        // Any answer other than Yes cancels the save and returns focus to the
                        // phone box, leaving the form as typed.
                        if (respuesta != MessageBoxResult.Yes)
                        {
                            TxtTelefono.Focus();
                            return;
                        }
                    }
                }

                // Both timestamps come from separate DateTime.Now calls in local time, written as
                // sortable text; at a second boundary the two values can differ by one second.
                var cliente = new ClienteRegistro
                {
                    Nombre = nombre,
                    Telefono = telefono,
                    WhatsApp = whatsApp,
                    Correo = correo,
                    Direccion = direccion,
                    RfcIdentificacion = rfc,
                    Notas = notas,
                    FechaRegistro = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    FechaActualizacion = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };

                DatabaseService.GuardarCliente(cliente);

                MessageBox.Show(
                    "Cliente guardado correctamente.",
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // ClienteGuardado goes first so listeners can reload before the navigation
                // triggered by VolverSolicitado.
                ClienteGuardado?.Invoke(this, EventArgs.Empty);
                VolverSolicitado?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // An exception from either the duplicate lookup or the save ends up here; the form
                // stays open with its input intact so the user can retry.
                MessageBox.Show(
                    "No fue posible guardar el cliente.\n\n" + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checks the name, then the phone/WhatsApp pair, then the email, and stops at the first
        /// failure with a warning and focus on the field concerned.
        /// </summary>
        private bool ValidarFormulario()
        {
            if (string.IsNullOrWhiteSpace(TxtNombre.Text))
            {
                MostrarAdvertencia("Ingresa el nombre del cliente.", TxtNombre);
                return false;
            }

            var telefono = LimpiarTelefono(TxtTelefono.Text);
            var whatsApp = LimpiarTelefono(TxtWhatsApp.Text);

            // At least one of the two numbers must be present. This check uses the cleaned text
            // that is saved, so input like "---" counts as empty.
            if (string.IsNullOrWhiteSpace(telefono) && string.IsNullOrWhiteSpace(whatsApp))
            {
                MessageBox.Show(
                    "Ingresa al menos un teléfono o número de WhatsApp.",
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                TxtTelefono.Focus();
                return false;
            }

            // Email is optional, so only a non-blank value goes through EsCorreoValido.
            if (!string.IsNullOrWhiteSpace(TxtCorreo.Text) && !EsCorreoValido(TxtCorreo.Text))
            {
                MostrarAdvertencia("El correo electrónico no parece válido.", TxtCorreo);
                return false;
            }

            return true;
        }

        private bool EsCorreoValido(string correo)
        {
            if (string.IsNullOrWhiteSpace(correo))
                return true;

            correo = correo.Trim();

            var arroba = correo.IndexOf('@');
            var punto = correo.LastIndexOf('.');

            return arroba > 0 && punto > arroba + 1 && punto < correo.Length - 1;
        }

        /// <summary>
        /// Keeps only characters for which char.IsDigit is true, dropping spaces, dashes,
        /// parentheses and '+': "+52 (55) 1234" becomes "52551234". Blank input returns an empty
        /// string, not null.
        /// </summary>
        private string LimpiarTelefono(string telefono)
        {
            if (string.IsNullOrWhiteSpace(telefono))
                return "";

            var digitos = "";

            foreach (var caracter in telefono)
            {
                if (char.IsDigit(caracter))
                    digitos += caracter;
            }

            return digitos;
        }

        private void MostrarAdvertencia(string mensaje, Control control)
        {
            MessageBox.Show(
                mensaje,
                "CALBEVIO",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            control.Focus();
        }

        private void BtnVolver_Click(object sender, RoutedEventArgs e)
        {
            VolverSolicitado?.Invoke(this, EventArgs.Empty);
        }
    }
}
