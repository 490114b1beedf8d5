/*
 * Edits an existing customer in place. The constructor copies the record's fields into the text
 * boxes. Saving validates them, writes them back to that same object and stores it through
 * DatabaseService.ActualizarCliente. Phone numbers are reduced to digits, and an empty WhatsApp
 * takes the phone number. On success the view raises ClienteActualizado and then VolverSolicitado;
 * a refused or failed update leaves it open.
 */
using Microsoft.Win32;
using CalbeVio.Services;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CalbeVio.Views
{
    /// <summary>
    /// Interaction logic for EditarClienteView.xaml
    /// </summary>
    public partial class EditarClienteView : UserControl
    {
        public event EventHandler? VolverSolicitado;
        public event EventHandler? ClienteActualizado;

        /// <summary>
        /// The caller's object itself is edited. Its fields change before the database call, so
        /// after a failure they already hold the typed values.
        /// </summary>
        private readonly ClienteRegistro cliente;
        public EditarClienteView(ClienteRegistro cliente)
        {
            InitializeComponent();

            this.cliente = cliente;
            CargarDatos();
        }

        private void CargarDatos()
        {
            // The header keeps the name as it was loaded and is not refreshed while typing.
            LblClienteCabecera.Text = cliente.Nombre;
            TxtNombre.Text = cliente.Nombre;
            TxtTelefono.Text = cliente.Telefono;
            TxtWhatsApp.Text = cliente.WhatsApp;
            TxtCorreo.Text = cliente.Correo;
            TxtDireccion.Text = cliente.Direccion;
            TxtRfcIdentificacion.Text = cliente.RfcIdentificacion;
            TxtNotas.Text = cliente.Notas;
        }
        private void BtnGuardarCambios_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarFormulario())
                return;

            try
            {
                // Only digits are kept, so "(55) 1234-5678" becomes "5512345678".
                string telefonoLimpio = LimpiarTelefono(TxtTelefono.Text);
                string whatsappLimpio = LimpiarTelefono(TxtWhatsApp.Text);

                // Validation looked at the raw text, so a field with no digits passes it and still
                // cleans to empty here. An empty WhatsApp after cleaning takes the phone number,
                // which may itself be empty.
                if (string.IsNullOrWhiteSpace(whatsappLimpio))
                    whatsappLimpio = telefonoLimpio;

                cliente.Nombre = TxtNombre.Text.Trim();
                cliente.Telefono = telefonoLimpio;
                cliente.WhatsApp = whatsappLimpio;
                cliente.Correo = TxtCorreo.Text.Trim();
                cliente.Direccion = TxtDireccion.Text.Trim();
                cliente.RfcIdentificacion = TxtRfcIdentificacion.Text.Trim();
                cliente.Notas = TxtNotas.Text.Trim();
                // Uses a 24-hour pattern that sorts as text. FechaRegistro is left as it was.
                cliente.FechaActualizacion = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                // False means no row matched the Id; errors arrive as exceptions in the catch
                // below.
                bool actualizado = DatabaseService.ActualizarCliente(cliente);

                if (!actualizado)
                {
                    MessageBox.Show(
                        "No se encontró el cliente que intentas actualizar.",
                        "CALBEVIO",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                MessageBox.Show(
                    "Cliente actualizado correctamente.",
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Listeners get the update before the host is asked to leave the view.
                ClienteActualizado?.Invoke(this, EventArgs.Empty);
                VolverSolicitado?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"No fue posible actualizar el cliente.\n\n{ex.Message}",
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The checks run in order and stop at the first failure, focusing the field at fault.
        /// </summary>
        private bool ValidarFormulario()
        {
            if (string.IsNullOrWhiteSpace(TxtNombre.Text))
            {
                MostrarAdvertencia("Ingresa el nombre del cliente.", TxtNombre);
                return false;
            }

            // Either number is enough; only both blank is refused.
            if (string.IsNullOrWhiteSpace(TxtTelefono.Text) &&
                string.IsNullOrWhiteSpace(TxtWhatsApp.Text))
            {
                MessageBox.Show(
                    "Ingresa al menos un teléfono o número de WhatsApp.",
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                TxtTelefono.Focus();
                return false;
            }

            if (!string.IsNullOrWhiteSpace(TxtCorreo.Text) &&
                !EsCorreoValido(TxtCorreo.Text))
            {
                MostrarAdvertencia(
                    "El correo electrónico no parece válido.",
                    TxtCorreo);
                return false;
            }

            return true;
        }
        private bool EsCorreoValido(string? correo)
        {
            // Blank is valid because the email is optional.
            if (string.IsNullOrWhiteSpace(correo))
                return true;

            correo = correo.Trim();

            int arroba = correo.IndexOf('@');
            int punto = correo.LastIndexOf('.');

            return arroba > 0 && punto > arroba + 1 && punto < correo.Length - 1;
        }

        /// <summary>
        /// char.IsDigit also accepts non-ASCII decimal digits, and "+52 55 1234" becomes
        /// "52551234".
        /// </summary>
        private string LimpiarTelefono(string? telefono)
        {
            if (string.IsNullOrWhiteSpace(telefono))
                return "";

            string resultado = "";

            foreach (char c in telefono)
            {
                if (char.IsDigit(c))
                    resultado += c;
            }

            return resultado;
        }
        /// <summary>
        /// The message is shown first, then focus moves to the field so the user can correct it.
        /// </summary>
        private void MostrarAdvertencia(string mensaje, Control control)
        {
            MessageBox.Show(
                mensaje,
                "CALBEVIO",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            control.Focus();
        }

        /// <summary>
        /// Leaves without saving, and the record keeps its loaded values.
        /// </summary>
        private void BtnVolver_Click(object sender, RoutedEventArgs e)
        {
            VolverSolicitado?.Invoke(this, EventArgs.Empty);
        }

    }
}
