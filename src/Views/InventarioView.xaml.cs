using Microsoft.Win32;
using CalbeVio.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalbeVio.Views
{
    public partial class InventarioView : UserControl
    {
        /// <summary>
        /// Unfiltered snapshot of every product from the last successful load. Filtering and totals
        /// read from it, and a failed load resets it to empty so the totals show zeros rather than
        /// stale data.
        /// </summary>
        private List<ProductoRegistro> todosLosProductos = new List<ProductoRegistro>();

        public InventarioView()
        {
            // Must run first, because every later step reads the named controls created by the
            // XAML.
            InitializeComponent();
            // Loading before applying permissions means the list already exists when the buttons
            // are shown or hidden. The load also leaves all action buttons disabled, because
            // AplicarFiltros clears the selection.
            CargarInventario();
            AplicarPermisosInventario();
        }

        /// <summary>
        /// Reloads products from the database and redraws the list and totals. Every save, register
        /// and return path calls it, so it also serves as the refresh after any change.
        /// </summary>
        private void CargarInventario()
        {
            try
            {
                todosLosProductos = DatabaseService.ObtenerProductos();
                AplicarFiltros();
                ActualizarResumen();
            }
            catch (Exception ex)
            {
                // On failure the list is emptied, the empty-state panel is shown and the totals
                // are recomputed, so the user sees zeros before the error message appears.
                todosLosProductos = new List<ProductoRegistro>();

                // The null checks let this path run even if the named controls are not yet
                // available.
                if (ListaProductos != null)
                {
                    ListaProductos.ItemsSource = null;
                }

                if (PanelSinProductos != null)
                {
                    PanelSinProductos.Visibility = Visibility.Visible;
                }

                ActualizarResumen();

                MessageBox.Show(
                    "No fue posible cargar el inventario.\n\n" + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        private void BtnNuevoProducto_Click(object sender, RoutedEventArgs e)
        {
            AbrirNuevoProducto();
        }

        /// <summary>
        /// Public so code outside this control can open the new-product form. It repeats the
        /// permission check because it does not depend on the button being visible.
        /// </summary>
        public void AbrirNuevoProducto()
        {
            if (!PuedeModificarInventario())
            {
                MostrarSinPermiso();
                return;
            }

            var nuevoProducto = new NuevoProductoView();

            // The child view reports back through events only. Saving reloads the data, and
            // returning swaps the list back in.
            nuevoProducto.VolverSolicitado += NuevoProducto_VolverSolicitado;
            nuevoProducto.ProductoGuardado += NuevoProducto_ProductoGuardado;

            MostrarVistaInterna(nuevoProducto);
        }

        private void NuevoProducto_ProductoGuardado(object sender, EventArgs e)
        {
            CargarInventario();
        }

        private void NuevoProducto_VolverSolicitado(object sender, EventArgs e)
        {
            VolverAlListado();
        }

        private void TxtBuscarProducto_TextChanged(object sender, TextChangedEventArgs e)
        {
            AplicarFiltros();
        }

        private void CmbCategoriaFiltro_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            AplicarFiltros();
        }

        private void CmbStockFiltro_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            AplicarFiltros();
        }

        private void BtnActualizarInventario_Click(object sender, RoutedEventArgs e)
        {
            CargarInventario();
        }

        /// <summary>
        /// Setting SelectedItem to null in LimpiarSeleccion also triggers this handler, which then
        /// disables the buttons and clears the label. History needs only a selection, while edit,
        /// stock in and stock out also need the modify permission.
        /// </summary>
        private void ListaProductos_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool haySeleccion = ListaProductos.SelectedItem is ProductoRegistro;
            bool puedeModificar = PuedeModificarInventario();

            BtnHistorialProducto.IsEnabled = haySeleccion;
            BtnEditarProducto.IsEnabled = haySeleccion && puedeModificar;
            BtnEntradaStock.IsEnabled = haySeleccion && puedeModificar;
            BtnSalidaStock.IsEnabled = haySeleccion && puedeModificar;

            if (ListaProductos.SelectedItem is ProductoRegistro productoSeleccionado)
            {
                LblProductoSeleccionado.Text = productoSeleccionado.Codigo + "  •  " + productoSeleccionado.Nombre;
            }
            else
            {
                LblProductoSeleccionado.Text = "";
            }
        }

        private void ListaProductos_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double click opens the editor only with a selection and permission. Without
            // permission it returns silently instead of showing the no-permission message.
            if (ListaProductos.SelectedItem is not ProductoRegistro productoSeleccionado)
            {
                return;
            }

            if (!PuedeModificarInventario())
            {
                return;
            }

            AbrirEditarProducto(productoSeleccionado);
        }

        private void BtnHistorialProducto_Click(object sender, RoutedEventArgs e)
        {
            if (ListaProductos.SelectedItem is not ProductoRegistro productoSeleccionado)
            {
                MessageBox.Show(
                    "Selecciona un producto.",
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
                return;
            }

            AbrirHistorialProducto(productoSeleccionado);
        }

        /// <summary>
        /// History has no permission check, so any signed-in role can view it.
        /// </summary>
        private void AbrirHistorialProducto(ProductoRegistro productoSeleccionado)
        {
            try
            {
                // The product is fetched again by Id, so the child view gets the current database
                // record rather than the possibly stale list entry.
                var producto = DatabaseService.ObtenerProductoPorId(productoSeleccionado.Id);

                // A null result means the product no longer exists under that Id. The list is
                // reloaded so the missing row disappears.
                if (producto == null)
                {
                    MessageBox.Show(
                        "No se encontró el producto seleccionado.",
                        "CALBEVIO",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );

                    CargarInventario();
                    return;
                }

                var historial = new HistorialInventarioView(producto);

                historial.VolverSolicitado += HistorialInventario_VolverSolicitado;

                MostrarVistaInterna(historial);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "No fue posible abrir el historial del producto.\n\n" + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        private void HistorialInventario_VolverSolicitado(object sender, EventArgs e)
        {
            VolverAlListado();
        }

        private void BtnEditarProducto_Click(object sender, RoutedEventArgs e)
        {
            if (ListaProductos.SelectedItem is not ProductoRegistro productoSeleccionado)
            {
                MessageBox.Show(
                    "Selecciona un producto para editar.",
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
                return;
            }

            AbrirEditarProducto(productoSeleccionado);
        }

        /// <summary>
        /// Shared by the edit button and the double click. The permission check here covers both
        /// paths.
        /// </summary>
        private void AbrirEditarProducto(ProductoRegistro producto)
        {
            if (!PuedeModificarInventario())
            {
                MostrarSinPermiso();
                return;
            }

            try
            {
                // Re-read by Id so the editor starts from current values. The missing-product
                // branch reloads the list, as the history path does.
                var productoParaEditar = DatabaseService.ObtenerProductoPorId(producto.Id);

                if (productoParaEditar == null)
                {
                    MessageBox.Show(
                        "No se encontró el producto seleccionado.",
                        "CALBEVIO",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );

                    CargarInventario();
                    return;
                }

                var editarProducto = new EditarProductoView(productoParaEditar);

                editarProducto.VolverSolicitado += EditarProducto_VolverSolicitado;
                editarProducto.ProductoActualizado += EditarProducto_ProductoActualizado;

                MostrarVistaInterna(editarProducto);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "No fue posible abrir el producto.\n\n" + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Reloads the list while the editor is still shown, so the hidden list is current before
        /// the user returns.
        /// </summary>
        private void EditarProducto_ProductoActualizado(object sender, EventArgs e)
        {
            CargarInventario();
        }

        private void EditarProducto_VolverSolicitado(object sender, EventArgs e)
        {
            VolverAlListado();
        }

        private void BtnEntradaStock_Click(object sender, RoutedEventArgs e)
        {
            if (ListaProductos.SelectedItem is not ProductoRegistro productoSeleccionado)
            {
                MessageBox.Show(
                    "Selecciona un producto.",
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
                return;
            }

            AbrirEntradaStock(productoSeleccionado);
        }

        /// <summary>
        /// Same flow as editing: check permission, re-read the product, reload if it is missing,
        /// then open the child view and subscribe to its events.
        /// </summary>
        private void AbrirEntradaStock(ProductoRegistro productoSeleccionado)
        {
            if (!PuedeModificarInventario())
            {
                MostrarSinPermiso();
                return;
            }

            try
            {
                var producto = DatabaseService.ObtenerProductoPorId(productoSeleccionado.Id);

                if (producto == null)
                {
                    MessageBox.Show(
                        "No se encontró el producto seleccionado.",
                        "CALBEVIO",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );

                    CargarInventario();
                    return;
                }

                var entrada = new EntradaStockView(producto);

                entrada.VolverSolicitado += EntradaStock_VolverSolicitado;
                entrada.EntradaRegistrada += EntradaStock_EntradaRegistrada;

                MostrarVistaInterna(entrada);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "No fue posible abrir la entrada de stock.\n\n" + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        private void EntradaStock_EntradaRegistrada(object sender, EventArgs e)
        {
            CargarInventario();
        }

        private void EntradaStock_VolverSolicitado(object sender, EventArgs e)
        {
            VolverAlListado();
        }

        private void BtnSalidaStock_Click(object sender, RoutedEventArgs e)
        {
            if (ListaProductos.SelectedItem is not ProductoRegistro productoSeleccionado)
            {
                MessageBox.Show(
                    "Selecciona un producto.",
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
                return;
            }

            AbrirSalidaStock(productoSeleccionado);
        }

        /// <summary>
        /// Like AbrirEntradaStock, plus a stock check on the freshly read record.
        /// </summary>
        private void AbrirSalidaStock(ProductoRegistro productoSeleccionado)
        {
            if (!PuedeModificarInventario())
            {
                MostrarSinPermiso();
                return;
            }

            try
            {
                var producto = DatabaseService.ObtenerProductoPorId(productoSeleccionado.Id);

                if (producto == null)
                {
                    MessageBox.Show(
                        "No se encontró el producto seleccionado.",
                        "CALBEVIO",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );

                    CargarInventario();
                    return;
                }

                // Uses the database value, not the list value, so a product emptied since the last
                // load is still refused. The list is not reloaded on this branch.
                if (producto.Stock <= 0)
                {
                    MessageBox.Show(
                        "Este producto no tiene stock disponible.",
                        "CALBEVIO",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                    return;
                }

                var salida = new SalidaStockView(producto);

                salida.VolverSolicitado += SalidaStock_VolverSolicitado;
                salida.SalidaRegistrada += SalidaStock_SalidaRegistrada;

                MostrarVistaInterna(salida);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "No fue posible abrir la salida de stock.\n\n" + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        private void SalidaStock_SalidaRegistrada(object sender, EventArgs e)
        {
            CargarInventario();
        }

        private void SalidaStock_VolverSolicitado(object sender, EventArgs e)
        {
            VolverAlListado();
        }

        /// <summary>
        /// Hides the four editing buttons for roles that cannot modify inventory.
        /// BtnHistorialProducto is left visible. Visibility is set here once, while IsEnabled is
        /// managed per selection elsewhere.
        /// </summary>
        private void AplicarPermisosInventario()
        {
            bool puedeModificar = PuedeModificarInventario();

            if (BtnNuevoProducto != null)
            {
                BtnNuevoProducto.Visibility = puedeModificar ? Visibility.Visible : Visibility.Collapsed;
            }

            if (BtnEditarProducto != null)
            {
                BtnEditarProducto.Visibility = puedeModificar ? Visibility.Visible : Visibility.Collapsed;
            }

            if (BtnEntradaStock != null)
            {
                BtnEntradaStock.Visibility = puedeModificar ? Visibility.Visible : Visibility.Collapsed;
            }

            if (BtnSalidaStock != null)
            {
                BtnSalidaStock.Visibility = puedeModificar ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Only administrators or managers, as reported by SesionUsuarioService, may create, edit
        /// or move stock.
        /// </summary>
        private bool PuedeModificarInventario()
        {
            return SesionUsuarioService.EsAdministrador() ||
                   SesionUsuarioService.EsEncargado();
        }

        private void MostrarSinPermiso()
        {
            MessageBox.Show(
                ObtenerTexto("UsuarioSinPermiso", "No tienes permiso para realizar esta acción."),
                "CALBEVIO",
                MessageBoxButton.OK,
                MessageBoxImage.Warning
            );
        }

        /// <summary>
        /// Looks up a text resource by key through the control's resource lookup. It falls back to
        /// the given default when the key is missing or its text is empty or whitespace.
        /// </summary>
        private string ObtenerTexto(string clave, string predeterminado)
        {
            var recurso = TryFindResource(clave);

            if (recurso == null)
            {
                return predeterminado;
            }

            string texto = recurso.ToString();

            if (!string.IsNullOrWhiteSpace(texto))
            {
                return texto;
            }

            return predeterminado;
        }

        private void AplicarFiltros()
        {
            if (ListaProductos == null)
            {
                return;
            }

            IEnumerable<ProductoRegistro> resultado = todosLosProductos;

            // The search text is trimmed, so surrounding spaces do not block matches, and text
            // made only of spaces disables the search filter.
            string busqueda = TxtBuscarProducto?.Text?.Trim() ?? "";

            if (!string.IsNullOrWhiteSpace(busqueda))
            {
                // A product matches when any one of the six text fields contains the search text.
                // For example, "bat" matches a product whose Nombre is "Bateria" or whose
                // Categoria is "Baterías".
                resultado = resultado.Where(p =>
                    Contiene(p.Codigo, busqueda) ||
                    Contiene(p.Nombre, busqueda) ||
                    Contiene(p.Categoria, busqueda) ||
                    Contiene(p.Marca, busqueda) ||
                    Contiene(p.Ubicacion, busqueda) ||
                    Contiene(p.Notas, busqueda)
                );
            }

            string categoriaInterna = ObtenerCategoriaInterna();

            // Index 0 of the category combo means all categories. Index 0 or an index with no
            // mapped name leaves the category filter off.
            if (CmbCategoriaFiltro != null && CmbCategoriaFiltro.SelectedIndex > 0 && !string.IsNullOrWhiteSpace(categoriaInterna))
            {
                resultado = resultado.Where(p => CategoriaCoincide(p.Categoria, categoriaInterna));
            }

            if (CmbStockFiltro != null)
            {
                // Index 0 shows all products. Index 1 shows products in stock. Index 2 shows low
                // stock, meaning above zero but at or below StockMinimo: for example, Stock 3 with
                // StockMinimo 5 is included, while Stock 0 is not. Index 3 shows products at zero
                // or below. Any other index shows everything.
                switch (CmbStockFiltro.SelectedIndex)
                {
                    case 0:
                        break;

                    case 1:
                        resultado = resultado.Where(p => p.Stock > 0);
                        break;

                    case 2:
                        resultado = resultado.Where(p => p.Stock > 0 && p.Stock <= p.StockMinimo);
                        break;

                    case 3:
                        resultado = resultado.Where(p => p.Stock <= 0);
                        break;
                }
            }

            // Sorting by Nombre and then Id keeps products with the same name in a fixed order
            // between refreshes.
            var productos = resultado
                .OrderBy(p => p.Nombre)
                .ThenBy(p => p.Id)
                .ToList();

            ListaProductos.ItemsSource = productos;

            if (PanelSinProductos != null)
            {
                PanelSinProductos.Visibility = productos.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }

            // Each filter change drops the selection, because the selected product may no longer
            // be in the list.
            LimpiarSeleccion();
            ActualizarResumen();
        }

        /// <summary>
        /// Clears the selection and disables every selection-dependent button. Each control is
        /// null-checked so this can run during early loading.
        /// </summary>
        private void LimpiarSeleccion()
        {
            if (BtnHistorialProducto != null)
            {
                BtnHistorialProducto.IsEnabled = false;
            }

            if (ListaProductos != null)
            {
                ListaProductos.SelectedItem = null;
            }

            if (BtnEditarProducto != null)
            {
                BtnEditarProducto.IsEnabled = false;
            }

            if (BtnEntradaStock != null)
            {
                BtnEntradaStock.IsEnabled = false;
            }

            if (BtnSalidaStock != null)
            {
                BtnSalidaStock.IsEnabled = false;
            }

            if (LblProductoSeleccionado != null)
            {
                LblProductoSeleccionado.Text = "";
            }
        }

        /// <summary>
        /// Computed from the full product set, so the cards do not change when filters are applied.
        /// All four labels must exist, otherwise nothing is written.
        /// </summary>
        private void ActualizarResumen()
        {
            if (LblTotalProductos == null || LblUnidadesStock == null || LblStockBajo == null || LblValorInventario == null)
            {
                return;
            }

            int totalProductos = todosLosProductos.Count;
            int totalUnidades = todosLosProductos.Sum(p => p.Stock);
            int stockBajo = todosLosProductos.Count(p => p.Stock > 0 && p.Stock <= p.StockMinimo);
            // Inventory value is the sum of Costo times Stock. For example, one product costing
            // 150.50 with 4 units plus one costing 20 with 10 units gives 602.00 + 200 = 802.00.
            decimal valorInventario = todosLosProductos.Sum(p => p.Costo * p.Stock);

            LblTotalProductos.Text = totalProductos.ToString();
            LblUnidadesStock.Text = totalUnidades.ToString();
            LblStockBajo.Text = stockBajo.ToString();
            LblValorInventario.Text = FormatearMoneda(valorInventario);
        }

        /// <summary>
        /// Formats an amount with the currency code from ConfiguracionService. Blank configuration
        /// falls back to MXN, and the code is trimmed and upper-cased, so " usd" is treated as
        /// "USD".
        /// </summary>
        private string FormatearMoneda(decimal cantidad)
        {
            string moneda = ConfiguracionService.ObtenerMoneda();

            if (string.IsNullOrWhiteSpace(moneda))
            {
                moneda = "MXN";
            }

            moneda = moneda.Trim().ToUpperInvariant();

            // COP and CLP use N0, so they show no decimals. The other codes use two decimals with
            // the current culture's separators. An unlisted code such as "JPY" gives "1,234.50
            // JPY" under a comma-grouping culture.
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
                _ => $"{cantidad:N2} {moneda}"
            };
        }

        /// <summary>
        /// Null or blank fields never match. OrdinalIgnoreCase ignores letter case but not accents,
        /// so "bateria" does not match "Batería".
        /// </summary>
        private bool Contiene(string valor, string busqueda)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return false;
            }

            return valor.Contains(busqueda, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps the category combo index to a Spanish category name, so the order of the combo's
        /// items must match these indexes. Index 0 or an unknown index gives an empty string, which
        /// turns the category filter off.
        /// </summary>
        private string ObtenerCategoriaInterna()
        {
            if (CmbCategoriaFiltro == null)
            {
                return "";
            }

            return CmbCategoriaFiltro.SelectedIndex switch
            {
                1 => "Refacciones",
                2 => "Pantallas",
                3 => "Baterías",
                4 => "Centros de carga",
                5 => "Cámaras",
                6 => "Flex",
                7 => "Herramientas",
                8 => "Accesorios",
                9 => "Otros",
                _ => ""
            };
        }

        /// <summary>
        /// Both sides are normalized before comparing, so a product stored as "Screens" or "Telas"
        /// matches the "Pantallas" filter, since all three become "pantallas".
        /// </summary>
        private bool CategoriaCoincide(string categoriaProducto, string categoriaBuscada)
        {
            if (string.IsNullOrWhiteSpace(categoriaProducto))
            {
                return false;
            }

            string productoNormalizado = NormalizarCategoria(categoriaProducto);
            string buscadaNormalizada = NormalizarCategoria(categoriaBuscada);

            return string.Equals(productoNormalizado, buscadaNormalizada, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reduces English, Portuguese and unaccented spellings to one Spanish key. The input is
        /// lower-cased first, so the switch keys are all lower case. Unknown values come back
        /// trimmed and lower-cased, so a singular "Pantalla" stays distinct from "pantallas".
        /// </summary>
        private string NormalizarCategoria(string categoria)
        {
            if (string.IsNullOrWhiteSpace(categoria))
            {
                return "";
            }

            string valor = categoria.Trim().ToLowerInvariant();

            return valor switch
            {
                "refacciones" => "refacciones",
                "spare parts" => "refacciones",
                "peças" => "refacciones",
                "pecas" => "refacciones",

                "pantallas" => "pantallas",
                "screens" => "pantallas",
                "telas" => "pantallas",

                "baterías" => "baterías",
                "baterias" => "baterías",
                "batteries" => "baterías",

                "centros de carga" => "centros de carga",
                "charging ports" => "centros de carga",
                "conectores de carga" => "centros de carga",

                "cámaras" => "cámaras",
                "camaras" => "cámaras",
                "cameras" => "cámaras",

                "flex" => "flex",
                "flex cables" => "flex",
                "cabos flex" => "flex",

                "herramientas" => "herramientas",
                "tools" => "herramientas",
                "ferramentas" => "herramientas",

                "accesorios" => "accesorios",
                "accessories" => "accesorios",
                "acessórios" => "accesorios",
                "acessorios" => "accesorios",

                "otros" => "otros",
                "other" => "otros",
                "others" => "otros",
                "outros" => "otros",

                _ => valor
            };
        }

        /// <summary>
        /// Returns the text of the selected ComboBoxItem's content, or an empty string when there
        /// is no combo, no selection or no content.
        /// </summary>
        private string ObtenerContenidoCombo(ComboBox combo)
        {
            if (combo?.SelectedItem is ComboBoxItem item)
            {
                return item.Content?.ToString() ?? "";
            }

            return "";
        }

        /// <summary>
        /// Only one child view is shown at a time. Assigning new Content replaces any view already
        /// there, and the list stays collapsed until VolverAlListado.
        /// </summary>
        private void MostrarVistaInterna(UserControl vista)
        {
            ListadoInventario.Visibility = Visibility.Collapsed;
            FormularioInventario.Content = vista;
            FormularioInventario.Visibility = Visibility.Visible;
        }

        private void VolverAlListado()
        {
            // Clearing Content removes the child view from the visual tree before the list is
            // shown again.
            FormularioInventario.Content = null;
            FormularioInventario.Visibility = Visibility.Collapsed;
            ListadoInventario.Visibility = Visibility.Visible;

            // Reloads on every return so changes saved in the child view appear in the list and
            // totals.
            CargarInventario();
        }
    }
}
