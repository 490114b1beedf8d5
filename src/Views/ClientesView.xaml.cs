using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalbeVio.Services;

namespace CalbeVio.Views
{
    public partial class ClientesView : UserControl
    {
        /// <summary>
        /// Holds the full client set from the last successful load. Filtering builds a new list
        /// from it and never changes it.
        /// </summary>
        private List<ClienteRegistro> todosLosClientes = new();
        
        public ClientesView()
        {
            InitializeComponent();

            CargarClientes();
        }
        
        private void CargarClientes()
        {
            try
            {
                // If loading fails, the previous list stays in place and an error message is
                // shown.
                todosLosClientes = DatabaseService.ObtenerClientes();
                AplicarFiltro();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "No fue posible cargar los clientes.\n\n" + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void BtnNuevoCliente_Click(object sender, RoutedEventArgs e)
        {
            AbrirNuevoCliente();
        }

        /// <summary>
        /// The new-client form stays open after saving. ClienteGuardado only refreshes the list
        /// behind it, and VolverSolicitado returns to the list.
        /// </summary>
        public void AbrirNuevoCliente()
        {
            var nuevoClienteView = new NuevoClienteView();

            nuevoClienteView.VolverSolicitado += NuevoCliente_VolverSolicitado;
            nuevoClienteView.ClienteGuardado += NuevoCliente_ClienteGuardado;

            MostrarVistaInterna(nuevoClienteView);
        }

        private void NuevoCliente_ClienteGuardado(object? sender, EventArgs e)
        {
            CargarClientes();
        }

        private void NuevoCliente_VolverSolicitado(object? sender, EventArgs e)
        {
            VolverAlListado();
        }

        private void TxtBuscarCliente_TextChanged(object sender, TextChangedEventArgs e)
        {
            AplicarFiltro();
        }

        private void BtnLimpiarBusqueda_Click(object sender, RoutedEventArgs e)
        {
            // Setting Text raises TextChanged, which re-applies the filter with an empty search.
            TxtBuscarCliente.Text = "";
            TxtBuscarCliente.Focus();
        }

        private void AplicarFiltro()
        {
            // The null checks let this run while named controls are not yet assigned, for example
            // when TextChanged fires during InitializeComponent.
            if (ListaClientes == null)
            {
                return;
            }

            // The search is trimmed, so a search of only whitespace shows every client.
            var busqueda = TxtBuscarCliente?.Text?.Trim() ?? "";

            IEnumerable<ClienteRegistro> resultado = todosLosClientes;

            if (!string.IsNullOrWhiteSpace(busqueda))
            {
                // The match is a case-insensitive substring over six fields. For example, "555"
                // keeps any client whose phone, WhatsApp or another listed field contains those
                // digits.
                resultado = todosLosClientes.Where(c =>
                    Contiene(c.Nombre, busqueda) ||
                    Contiene(c.Telefono, busqueda) ||
                    Contiene(c.WhatsApp, busqueda) ||
                    Contiene(c.Correo, busqueda) ||
                    Contiene(c.RfcIdentificacion, busqueda) ||
                    Contiene(c.Direccion, busqueda));
            }

            // The result is made into a list once, so ItemsSource and the empty-state count see
            // the same snapshot.
            var lista = resultado.ToList();

            ListaClientes.ItemsSource = lista;

            if (PanelSinClientes != null)
            {
                PanelSinClientes.Visibility =
                    lista.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }

            // Setting a new ItemsSource drops the selection, so the selection-dependent buttons
            // and label are reset to match.
            if (BtnVerCliente != null)
            {
                BtnVerCliente.IsEnabled = false;
            }

            if (BtnEditarCliente != null)
            {
                BtnEditarCliente.IsEnabled = false;
            }

            if (LblClienteSeleccionado != null)
            {
                LblClienteSeleccionado.Text = "";
            }
        }

        private bool Contiene(string? valor, string busqueda)
        {
            // A null or blank field never matches, even for an empty search.
            if (string.IsNullOrWhiteSpace(valor))
            {
                return false;
            }

            return valor.Contains(
                busqueda,
                StringComparison.OrdinalIgnoreCase);
        }

        private void ListaClientes_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            var clienteSeleccionado =
                ListaClientes.SelectedItem as ClienteRegistro;

            // View and Edit are enabled only while a client is selected.
            BtnVerCliente.IsEnabled = clienteSeleccionado != null;
            BtnEditarCliente.IsEnabled = clienteSeleccionado != null;

            if (clienteSeleccionado != null)
            {
                LblClienteSeleccionado.Text =
                    $"{clienteSeleccionado.Nombre}  •  {clienteSeleccionado.Telefono}";
            }
            else
            {
                LblClienteSeleccionado.Text = "";
            }
        }

        private void ListaClientes_MouseDoubleClick(
            object sender,
            MouseButtonEventArgs e)
        {
            var clienteSeleccionado =
                ListaClientes.SelectedItem as ClienteRegistro;

            if (clienteSeleccionado == null)
            {
                return;
            }

            AbrirDetalleCliente(clienteSeleccionado);
        }

        private void BtnActualizarClientes_Click(
            object sender,
            RoutedEventArgs e)
        {
            CargarClientes();
        }

        private void BtnVerCliente_Click(
            object sender,
            RoutedEventArgs e)
        {
            var clienteSeleccionado =
                ListaClientes.SelectedItem as ClienteRegistro;

            if (clienteSeleccionado == null)
            {
                return;
            }

            AbrirDetalleCliente(clienteSeleccionado);
        }

        private void AbrirDetalleCliente(
            ClienteRegistro clienteSeleccionado)
        {
            // The client is read again by Id, so the detail shows current data rather than the
            // list's copy. If the client no longer exists, the user is warned and the list is
            // reloaded.
            var cliente =
                DatabaseService.ObtenerClientePorId(clienteSeleccionado.Id);

            if (cliente == null)
            {
                MessageBox.Show(
                    "No se encontró el cliente seleccionado.",
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                CargarClientes();
                return;
            }

            var detalleView = new DetalleClienteView(cliente);

            detalleView.VolverSolicitado += DetalleCliente_VolverSolicitado;

            MostrarVistaInterna(detalleView);
        }

        private void DetalleCliente_VolverSolicitado(object? sender, EventArgs e)
        {
            VolverAlListado();
        }

        private void BtnEditarCliente_Click(object sender, RoutedEventArgs e)
        {
            var clienteSeleccionado =
                ListaClientes.SelectedItem as ClienteRegistro;

            // Unlike View, which returns silently without a selection, Edit tells the user to pick
            // a client.
            if (clienteSeleccionado == null)
            {
                MessageBox.Show(
                    "Selecciona un cliente para editar.",
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            var cliente =
                DatabaseService.ObtenerClientePorId(clienteSeleccionado.Id);

            if (cliente == null)
            {
                MessageBox.Show(
                    "No se encontró el cliente seleccionado.",
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                CargarClientes();
                return;
            }

            // EditarClienteView receives the freshly read client. Its update event reloads the
            // list, and its back event returns to it.
            var editarView = new EditarClienteView(cliente);

            editarView.VolverSolicitado += EditarCliente_VolverSolicitado;
            editarView.ClienteActualizado += EditarCliente_ClienteActualizado;

            MostrarVistaInterna(editarView);
        }

        private void EditarCliente_ClienteActualizado(object? sender, EventArgs e)
        {
            CargarClientes();
        }

        private void EditarCliente_VolverSolicitado(object? sender, EventArgs e)
        {
            VolverAlListado();
        }

        private void MostrarVistaInterna(UserControl vista)
        {
            // Only one sub-view is shown at a time. Assigning Content replaces any earlier one
            // while the list is hidden.
            ListadoClientes.Visibility = Visibility.Collapsed;

            FormularioCliente.Content = vista;
            FormularioCliente.Visibility = Visibility.Visible;
        }

        private void VolverAlListado()
        {
            // Removes the sub-view and shows the list again. The reload then picks up any changes
            // made in the sub-view.
            FormularioCliente.Content = null;
            FormularioCliente.Visibility = Visibility.Collapsed;

            ListadoClientes.Visibility = Visibility.Visible;

            CargarClientes();
        }
    }
}
