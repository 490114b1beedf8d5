/*
 * Point-of-sale form in which the user searches products, adds them to a cart one unit per click,
 * enters the amount received and saves the sale. productos holds the latest search result and
 * carrito the sale lines, and the lists show formatted projections of them read back by index.
 * Each change to the cart or to the amount received recomputes the total and the change. Saving
 * builds a VentaRegistro from the cart, passes it to DatabaseService.GuardarVenta, shows the folio
 * and change, then raises VolverSolicitado. Texts come from resources with Spanish fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalbeVio.Services;

namespace CalbeVio.Views
{
    public partial class NuevaVentaView : UserControl
    {
        /// <summary>
        /// The sale lines, at most one per product, in the same order as LstCarrito so that
        /// SelectedIndex maps onto them.
        /// </summary>
        private readonly List<DetalleVentaRegistro> carrito = new();
        /// <summary>
        /// Replaced by each search; LstProductos.SelectedIndex points into this list, so both must
        /// be rebuilt together.
        /// </summary>
        private List<ProductoRegistro> productos = new();

        public event EventHandler VolverSolicitado;

        public NuevaVentaView()
        {
            InitializeComponent();

            // Only a preview; saving asks for the folio again.
            LblFolio.Text = DatabaseService.ObtenerSiguienteFolioVenta();
            // Starts with the localized general-public text; saving stores whatever the box holds,
            // trimmed.
            TxtCliente.Text = ObtenerTexto("NuevaVentaPublicoGeneral", "Público general");
            TxtImporteRecibido.Text = "0.00";

            BuscarProductos();
            ActualizarCarrito();
        }

        /// <summary>
        /// The lists show the rows with their money already formatted; the selected index points
        /// back into productos or carrito, which keep the same order.
        /// </summary>
        private void BuscarProductos()
        {
            // Runs on each keystroke through TextChanged, where errors are caught. The
            // constructor's call has no try around it.
            productos = DatabaseService.BuscarProductos(TxtBuscarProducto.Text);

            LstProductos.ItemsSource = productos.Select(p => new
            {
                p.Codigo,
                p.Nombre,
                p.Stock,
                PrecioMostrar = MonedaService.Formatear(p.Precio)
            }).ToList();
        }

        private void ActualizarCarrito()
        {
            // The rows are snapshot objects, so the list is rebuilt after each change to show new
            // quantities.
            LstCarrito.ItemsSource = carrito.Select(d => new
            {
                d.Codigo,
                d.Producto,
                d.Cantidad,
                PrecioMostrar = MonedaService.Formatear(d.PrecioUnitario),
                ImporteMostrar = MonedaService.Formatear(d.Importe)
            }).ToList();

            CalcularCambio();
        }

        private void CalcularCambio()
        {
            // The total is the sum of the lines, each already PrecioUnitario × Cantidad.
            decimal total = carrito.Sum(d => d.Importe);
            // A total of 150.00 with 200 received gives 50.00; with 100 received it gives -50,
            // shown as 0.
            decimal cambio = ObtenerDecimal(TxtImporteRecibido.Text) - total;

            // Change is clamped at zero for display; saving a cash sale separately rejects an
            // amount received below the total.
            if (cambio < 0)
            {
                cambio = 0;
            }

            LblTotal.Text = MonedaService.Formatear(total);
            LblCambio.Text = MonedaService.Formatear(cambio);
        }

        private void TxtBuscarProducto_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                BuscarProductos();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Text that is partial or invalid counts as 0 through ObtenerDecimal, so the change is
        /// shown as 0 until the text parses.
        /// </summary>
        private void TxtImporteRecibido_TextChanged(object sender, TextChangedEventArgs e)
        {
            CalcularCambio();
        }

        private void LstProductos_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            AgregarProductoSeleccionado();
        }

        private void BtnAgregar_Click(object sender, RoutedEventArgs e)
        {
            AgregarProductoSeleccionado();
        }

        /// <summary>
        /// Each add is one unit; the same product again adds to its line instead of a new one.
        /// Stock is not checked here: GuardarVenta refuses a line above the stock.
        /// </summary>
        private void AgregarProductoSeleccionado()
        {
            if (LstProductos.SelectedIndex < 0)
            {
                return;
            }

            ProductoRegistro producto = productos[LstProductos.SelectedIndex];
            // Matched by ProductoId, so the same product reached through a different search joins
            // its existing line.
            DetalleVentaRegistro detalle = carrito.FirstOrDefault(d => d.ProductoId == producto.Id);

            if (detalle == null)
            {
                detalle = new DetalleVentaRegistro
                {
                    ProductoId = producto.Id,
                    Codigo = producto.Codigo,
                    Producto = producto.Nombre,
                    PrecioUnitario = producto.Precio
                };

                carrito.Add(detalle);
            }

            // A new line starts at 0 and becomes 1 here. Importe uses the price captured when the
            // line was created: 3 units at 25.50 give 76.50.
            detalle.Cantidad++;
            detalle.Importe = detalle.PrecioUnitario * detalle.Cantidad;

            ActualizarCarrito();
        }

        private void BtnQuitar_Click(object sender, RoutedEventArgs e)
        {
            if (LstCarrito.SelectedIndex < 0)
            {
                return;
            }

            // Removes the whole line whatever its quantity.
            carrito.RemoveAt(LstCarrito.SelectedIndex);

            ActualizarCarrito();
        }

        /// <summary>
        /// GuardarVenta checks the session, the lines, the stock and the open register, and writes
        /// the stock decrease; its message is shown unchanged when it refuses, and the form stays
        /// open for another try.
        /// </summary>
        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            // Recomputed from the cart instead of parsing LblTotal's formatted text.
            decimal total = carrito.Sum(d => d.Importe);
            decimal importeRecibido = ObtenerDecimal(TxtImporteRecibido.Text);
            // The selected item's Tag is the method code; no selection or no Tag means "Efectivo".
            string metodoPago = (CmbMetodoPago.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Efectivo";

            // Only cash must cover the total; other methods go on with any amount received,
            // including 0.
            if (metodoPago == "Efectivo" && importeRecibido < total)
            {
                MessageBox.Show(
                    ObtenerTexto("NuevaVentaImporteInsuficiente", "El importe recibido es menor que el total."),
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                TxtImporteRecibido.Focus();
                return;
            }

            try
            {
                // The folio is asked again because another sale may have taken it while this
                // form was open.
                string folio = DatabaseService.ObtenerSiguienteFolioVenta();
                // Updated so the message and the screen show the folio that was actually used.
                LblFolio.Text = folio;

                VentaRegistro venta = new VentaRegistro
                {
                    Folio = folio,
                    Cliente = TxtCliente.Text.Trim(),
                    MetodoPago = metodoPago,
                    Total = total,
                    ImporteRecibido = importeRecibido,
                    Detalles = carrito
                };

                DatabaseService.GuardarVenta(venta);

                // Clamped the same way as in CalcularCambio, so a non-cash sale with nothing
                // received shows 0.
                decimal cambio = importeRecibido - total;

                if (cambio < 0)
                {
                    cambio = 0;
                }

                MessageBox.Show(
                    ObtenerTexto("NuevaVentaRegistrada", "Venta registrada correctamente.") + "\n\n" +
                    ObtenerTexto("NuevaVentaFolio", "Folio") + ": " + folio + "\n" +
                    ObtenerTexto("NuevaVentaCambio", "Cambio") + ": " + MonedaService.Formatear(cambio),
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Raised only after a successful save; the cart is not cleared here.
                VolverSolicitado?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // Refusals from GuardarVenta arrive as exceptions, so they get a warning and the
                // cart stays for another try.
                MessageBox.Show(
                    ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Tries the current culture first, then the invariant one. A parse counts only if
        /// MonedaService.SeparadoresDeMilesValidos accepts its grouping for that culture.
        /// NumberStyles.Any also admits a currency symbol, signs, parentheses and an exponent.
        /// </summary>
        private decimal ObtenerDecimal(string valor)
        {
            if (decimal.TryParse(valor, NumberStyles.Any,
                CultureInfo.CurrentCulture, out decimal resultado) &&
                MonedaService.SeparadoresDeMilesValidos(valor, CultureInfo.CurrentCulture))
            {
                return resultado;
            }

            if (decimal.TryParse(valor, NumberStyles.Any,
                CultureInfo.InvariantCulture, out resultado) &&
                MonedaService.SeparadoresDeMilesValidos(valor, CultureInfo.InvariantCulture))
            {
                return resultado;
            }

            // Unparseable text counts as zero.
            return 0;
        }

        /// <summary>
        /// TryFindResource searches up through the element's resources to the application's and
        /// returns null when the key is missing; a missing or blank value uses the text passed in.
        /// </summary>
        private string ObtenerTexto(string clave, string predeterminado)
        {
            var valor = TryFindResource(clave);

            if (valor == null)
                return predeterminado;

            var texto = valor.ToString();
            return string.IsNullOrWhiteSpace(texto) ? predeterminado : texto;
        }

        /// <summary>
        /// Leaves without saving; the cart is discarded with the view.
        /// </summary>
        private void BtnVolver_Click(object sender, RoutedEventArgs e)
        {
            VolverSolicitado?.Invoke(this, EventArgs.Empty);
        }
    }
}
